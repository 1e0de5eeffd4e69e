namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>The unit of a billing period.</summary>
public enum BillingCyclePeriod
{
    Daily,
    Weekly,
    Monthly,
    Yearly
}
