/*
 * Carries the settings for a new A/B test of a campaign.
 */
namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>A new A/B test of a campaign.</summary>
public class CreateABTestRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// When the caller sets no share, the split is even: half the recipients get variant A and half
    /// get B.
    /// </summary>
    public int VariantAPercentage { get; set; } = 50;
    public string? VariantAConfigJson { get; set; }
    public string? VariantBConfigJson { get; set; }
    public int DurationHours { get; set; }
    public int MinimumSampleSize { get; set; }
    public decimal ConfidenceLevel { get; set; }
}
