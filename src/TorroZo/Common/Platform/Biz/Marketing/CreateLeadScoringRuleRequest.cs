/*
 * Holds the fields of a new LeadScoringRule. It has no IsActive, and the entity's own default for
 * that is true. FrequencyLimit and FrequencyPeriodDays are both optional.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A new lead-scoring rule.</summary>
public class CreateLeadScoringRuleRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string TriggerEvent { get; set; } = string.Empty;
    public int ScoreChange { get; set; }
    public string? ConditionsJson { get; set; }
    public LeadScoringRuleCategory Category { get; set; }
    public int? FrequencyLimit { get; set; }
    public int? FrequencyPeriodDays { get; set; }
    public int Priority { get; set; }
}
