namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>How a subscription's periods are paid: invoiced, or charged to the stored payment method.</summary>
public enum SubscriptionBillingType
{
    Recurring,
    Invoice,
    ChargeAutomatically
}
