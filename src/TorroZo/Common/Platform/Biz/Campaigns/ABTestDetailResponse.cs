/*
 * Adds the test's setup (owner, split, variant configs, duration, sample size) and its timestamps
 * to the inherited outcome fields. A detail view thus returns everything the results view does,
 * plus how the test was configured.
 */
namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>An A/B test with its variants, settings and outcome.</summary>
public class ABTestDetailResponse : ABTestResultsResponse
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string? Description { get; set; }
    public int VariantAPercentage { get; set; }
    public string? VariantAConfigJson { get; set; }
    public string? VariantBConfigJson { get; set; }
    public int DurationHours { get; set; }
    public int MinimumSampleSize { get; set; }
    public DateTime? WinnerDeclaredOnUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
