/*
 * Holds a new LeadNurturingCampaign's fields; Steps is a nullable list of NurturingStep, whereas
 * the entity stores steps as JSON text defaulting to an empty array.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A new lead-nurturing campaign.</summary>
public class CreateLeadNurturingCampaignRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? TargetCriteriaJson { get; set; }
    public int MinScoreThreshold { get; set; }
    public int? MaxScoreThreshold { get; set; }
    public List<NurturingStep>? Steps { get; set; }
}
