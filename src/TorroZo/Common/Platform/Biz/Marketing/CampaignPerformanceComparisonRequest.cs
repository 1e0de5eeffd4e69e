namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Which campaigns to compare, over which period.</summary>
public class CampaignPerformanceComparisonRequest
{
    public List<string> CampaignIds { get; set; } = [];
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
}
