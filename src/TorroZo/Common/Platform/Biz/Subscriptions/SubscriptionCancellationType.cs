namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>When a cancellation takes effect.</summary>
public enum SubscriptionCancellationType
{
    Immediate,
    AtEndOfPeriod,
    Scheduled
}
