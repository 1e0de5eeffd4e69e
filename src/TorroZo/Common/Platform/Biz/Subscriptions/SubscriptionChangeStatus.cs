namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>Where a tier change request stands.</summary>
public enum SubscriptionChangeStatus
{
    Pending,
    Applied,
    Cancelled,
    Failed
}
