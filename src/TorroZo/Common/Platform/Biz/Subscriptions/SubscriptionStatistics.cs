namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>A merchant's subscriptions counted by status.</summary>
public class SubscriptionStatistics
{
    public int TotalCount { get; set; }
    public Dictionary<SubscriptionStatus, int> CountByStatus { get; set; } = [];
}
