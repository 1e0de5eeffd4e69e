/*
 * Returns a period's headline marketing figures: revenue, spend, ROI, campaign and lead counts,
 * conversion rate and per-customer values. It adds TopCampaignMetric and ChannelPerformance lists
 * that start empty, so a caller can iterate them unless a producer sets null.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The marketing figures of a period for executives.</summary>
public class ExecutiveDashboardResponse
{
    public decimal TotalRevenue { get; set; }
    public decimal MarketingSpend { get; set; }
    public decimal ROI { get; set; }
    public int TotalCampaigns { get; set; }
    public int ActiveCampaigns { get; set; }
    public int TotalLeads { get; set; }
    public int ConvertedLeads { get; set; }
    public decimal ConversionRate { get; set; }
    public decimal AverageOrderValue { get; set; }
    public decimal CustomerAcquisitionCost { get; set; }
    public decimal CustomerLifetimeValue { get; set; }
    public List<TopCampaignMetric> TopPerformingCampaigns { get; set; } = [];
    public List<ChannelPerformance> ChannelPerformance { get; set; } = [];
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
}
