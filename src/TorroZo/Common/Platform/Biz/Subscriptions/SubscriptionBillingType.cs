namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>How a subscription's periods are paid: invoiced, or charged to the stored payment method.</summary>
public enum SubscriptionBillingType
{
    Recurring,
    Invoice,
    /// <summary>The same value as Recurring: the period is charged to the stored payment method.</summary>
    ChargeAutomatically = Recurring
}
