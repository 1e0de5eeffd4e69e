namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The rule fields to change; a null field stays as it is.</summary>
public class UpdateLeadScoringRuleRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? TriggerEvent { get; set; }
    public int? ScoreChange { get; set; }
    public string? ConditionsJson { get; set; }
    public LeadScoringRuleCategory? Category { get; set; }
    public bool? IsActive { get; set; }
    public int? FrequencyLimit { get; set; }
    public int? FrequencyPeriodDays { get; set; }
    public int? Priority { get; set; }
}
