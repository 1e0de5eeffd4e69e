namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The revenue attributed to one kind of touchpoint.</summary>
public class TouchpointAttribution
{
    public string TouchpointType { get; set; } = string.Empty;
    public int TouchpointCount { get; set; }
    public decimal AttributedRevenue { get; set; }
}
