namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Revenue split over campaigns, channels and touchpoints by one attribution model.</summary>
public class RevenueAttributionResponse
{
    public decimal TotalRevenue { get; set; }
    public string AttributionModel { get; set; } = string.Empty;
    public List<CampaignAttribution> CampaignAttributions { get; set; } = [];
    public List<ChannelAttribution> ChannelAttributions { get; set; } = [];
    public List<TouchpointAttribution> TouchpointAttributions { get; set; } = [];
}
