namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>Whether a tier change is an upgrade or a downgrade.</summary>
public enum SubscriptionChangeType
{
    Upgrade,
    Downgrade
}
