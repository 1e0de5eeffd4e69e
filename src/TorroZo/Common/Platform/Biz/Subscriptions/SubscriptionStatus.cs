namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>Where a subscription stands in its lifecycle.</summary>
public enum SubscriptionStatus
{
    Incomplete,
    Trial,
    Active,
    PendingCancellation,
    Cancelled,
    Paused,
    PastDue,
    Suspended
}
