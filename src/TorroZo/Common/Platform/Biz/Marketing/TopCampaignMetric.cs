namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>What one of the best campaigns earned.</summary>
public class TopCampaignMetric
{
    public string CampaignId { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    public decimal Revenue { get; set; }
    public decimal ROI { get; set; }
    public int Conversions { get; set; }
}
