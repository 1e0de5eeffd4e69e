/*
 * Returns a list of CampaignAnalyticsSummaryResponse entries, empty by default, with the start and
 * end of the period compared.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The summaries of the compared campaigns.</summary>
public class CampaignPerformanceComparisonResponse
{
    public List<CampaignAnalyticsSummaryResponse> Campaigns { get; set; } = [];
    public DateTime ComparisonPeriodStart { get; set; }
    public DateTime ComparisonPeriodEnd { get; set; }
}
