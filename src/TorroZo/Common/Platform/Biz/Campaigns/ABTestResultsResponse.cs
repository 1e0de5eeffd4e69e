/*
 * Carries an A/B test's identity, status and stored outcome. ABTestDetailResponse derives from
 * this class, so any field added here also appears in every detail response.
 */
namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>The stored outcome of an A/B test.</summary>
public class ABTestResultsResponse
{
    public DbObjectId Id { get; set; }
    public DbObjectId CampaignId { get; set; }
    public string Name { get; set; } = string.Empty;
    public ABTestStatus TestStatus { get; set; }
    public DateTime? StartedOnUtc { get; set; }
    public DateTime? EndedOnUtc { get; set; }
    public string? ResultsJson { get; set; }
    public bool IsSignificant { get; set; }
    public string? WinningVariant { get; set; }
    public decimal ConfidenceLevel { get; set; }
    public string? Notes { get; set; }
}
