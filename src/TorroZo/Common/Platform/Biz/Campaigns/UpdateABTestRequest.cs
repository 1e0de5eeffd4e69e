namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>The A/B test fields to change; a null field stays as it is.</summary>
public class UpdateABTestRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int? VariantAPercentage { get; set; }
    public string? VariantAConfigJson { get; set; }
    public string? VariantBConfigJson { get; set; }
    public int? DurationHours { get; set; }
    public int? MinimumSampleSize { get; set; }
    public decimal? ConfidenceLevel { get; set; }
    public string? Notes { get; set; }
}
