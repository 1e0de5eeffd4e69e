namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>Where one billing of a period stands.</summary>
public enum BillingStatus
{
    Pending,
    Processing,
    Paid,
    Failed
}
