/*
 * Carries one campaign's attributed revenue, its percentage share and conversion count;
 * ChannelAttribution holds the same by channel, minus conversions.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The revenue attributed to one campaign.</summary>
public class CampaignAttribution
{
    public string CampaignId { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    public decimal AttributedRevenue { get; set; }
    public decimal AttributionPercentage { get; set; }
    public int Conversions { get; set; }
}
