namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>A campaign's A/B test (at most one per campaign): the two variants, the split, and the outcome.</summary>
public class ABTest : BaseEntity
{
    public DbObjectId CampaignId { get; set; }
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }

    /// <summary>The share of recipients (0 to 100) who get variant A; the rest get B.</summary>
    public int VariantAPercentage { get; set; }
    public string? VariantAConfigJson { get; set; }
    public string? VariantBConfigJson { get; set; }
    public int DurationHours { get; set; }
    public int MinimumSampleSize { get; set; }
    public decimal ConfidenceLevel { get; set; }
    public ABTestStatus TestStatus { get; set; }
    public DateTime? StartedOnUtc { get; set; }
    public DateTime? EndedOnUtc { get; set; }
    public string? ResultsJson { get; set; }
    public bool IsSignificant { get; set; }

    /// <summary>"A" or "B" once a winner is declared.</summary>
    public string? WinningVariant { get; set; }
    public DateTime? WinnerDeclaredOnUtc { get; set; }
    public string? Notes { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public DbObjectId CreatedBy { get; set; }
}
