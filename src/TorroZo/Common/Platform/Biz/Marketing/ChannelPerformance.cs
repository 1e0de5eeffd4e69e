namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>What one marketing channel earned against its spend.</summary>
public class ChannelPerformance
{
    public string Channel { get; set; } = string.Empty;
    public decimal Revenue { get; set; }
    public decimal Spend { get; set; }
    public decimal ROI { get; set; }
    public int Conversions { get; set; }
}
