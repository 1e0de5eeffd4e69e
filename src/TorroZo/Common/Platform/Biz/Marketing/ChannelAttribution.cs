namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The revenue attributed to one channel.</summary>
public class ChannelAttribution
{
    public string Channel { get; set; } = string.Empty;
    public decimal AttributedRevenue { get; set; }
    public decimal AttributionPercentage { get; set; }
}
