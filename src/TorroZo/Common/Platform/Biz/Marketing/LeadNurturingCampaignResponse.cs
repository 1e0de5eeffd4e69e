/*
 * Returns a LeadNurturingCampaign with a string Id, its steps as a list of NurturingStep rather
 * than JSON, and its enrolled and completed counts. An unset Status reads Active, and the start
 * and end dates may be null.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A lead-nurturing campaign with its steps and counts.</summary>
public class LeadNurturingCampaignResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? TargetCriteriaJson { get; set; }
    public int MinScoreThreshold { get; set; }
    public int? MaxScoreThreshold { get; set; }
    public List<NurturingStep> Steps { get; set; } = [];
    public CampaignStatus Status { get; set; }
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
    public int TotalEnrolled { get; set; }
    public int TotalCompleted { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
