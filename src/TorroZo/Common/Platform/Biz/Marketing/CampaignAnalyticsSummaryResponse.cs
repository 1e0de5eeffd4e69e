namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The main e-mail figures of one campaign.</summary>
public class CampaignAnalyticsSummaryResponse
{
    /// <summary>
    /// Gives a short view of one campaign's analytics: a subset of the detail response's fields
    /// plus CampaignName, which neither the entity nor the detail response holds. Bounce and
    /// unsubscribe rates, spam complaints and breakdowns are left out;
    /// CampaignPerformanceComparisonResponse lists these summaries.
    /// </summary>
    public string CampaignId { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    public int EmailsSent { get; set; }
    public int EmailsDelivered { get; set; }
    public int UniqueOpens { get; set; }
    public int UniqueClicks { get; set; }
    public int Unsubscribes { get; set; }
    public decimal DeliveryRate { get; set; }
    public decimal OpenRate { get; set; }
    public decimal ClickRate { get; set; }
    public decimal ClickToOpenRate { get; set; }
    public decimal ConversionRate { get; set; }
    public int Conversions { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal AverageOrderValue { get; set; }
    public decimal ROI { get; set; }
    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }
}
