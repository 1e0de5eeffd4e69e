namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>When a tier change takes effect.</summary>
public enum SubscriptionChangeEffectiveDate
{
    Immediate,
    EndOfCurrentPeriod
}
