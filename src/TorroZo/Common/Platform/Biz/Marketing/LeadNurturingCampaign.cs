/*
 * Stores a nurturing campaign for one merchant; its steps are JSON text defaulting to an empty
 * array, and MaxScoreThreshold may be null.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A merchant's sequence of steps for leads whose score lies between two thresholds.</summary>
public class LeadNurturingCampaign : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? TargetCriteriaJson { get; set; }
    public int MinScoreThreshold { get; set; }
    public int? MaxScoreThreshold { get; set; }
    public string StepsJson { get; set; } = "[]";
    /// <summary>
    /// Hides an inherited Status through new, so a BaseEntity reference reads that member instead.
    /// Left unset, it is Active, CampaignStatus's first member.
    /// </summary>
    public new CampaignStatus Status { get; set; }
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
    public int TotalEnrolled { get; set; }
    public int TotalCompleted { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
