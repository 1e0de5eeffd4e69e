namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>Why an offer on a subscription stopped applying.</summary>
public enum OfferEndReason
{
    Expired,
    Removed
}
