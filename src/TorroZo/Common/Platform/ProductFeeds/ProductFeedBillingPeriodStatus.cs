namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>Whether a billing period is running or over.</summary>
public enum ProductFeedBillingPeriodStatus
{
    Active,
    Completed
}
