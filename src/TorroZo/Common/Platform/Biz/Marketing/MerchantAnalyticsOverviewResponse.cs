/*
 * Reports one merchant's campaign counts, e-mails sent, conversions and revenue, with average
 * rates and ROI, for the period from PeriodStartUtc to PeriodEndUtc.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The totals and averages of a merchant's campaign analytics over a period.</summary>
public class MerchantAnalyticsOverviewResponse
{
    public int TotalCampaigns { get; set; }
    public int ActiveCampaigns { get; set; }
    public int TotalEmailsSent { get; set; }
    public int TotalConversions { get; set; }
    public decimal TotalRevenue { get; set; }
    /// <summary>
    /// The rates and ROI are decimals, and this type does not say whether they are fractions or
    /// percentages.
    /// </summary>
    public decimal AverageOpenRate { get; set; }
    public decimal AverageClickRate { get; set; }
    public decimal AverageConversionRate { get; set; }
    public decimal AverageROI { get; set; }
    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }
}
