/*
 * Carries one lead-scoring rule to callers: its id as a string, the event that triggers it, the
 * points it changes, an optional frequency cap, its priority, and when it was created and last
 * updated.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A lead-scoring rule as returned to callers.</summary>
public class LeadScoringRuleResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string TriggerEvent { get; set; } = string.Empty;
    /// <summary>
    /// An int, so a rule may take points away as well as add them.
    /// </summary>
    public int ScoreChange { get; set; }
    public string? ConditionsJson { get; set; }
    public LeadScoringRuleCategory Category { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Nullable, like FrequencyPeriodDays below it, so either one may be absent.
    /// </summary>
    public int? FrequencyLimit { get; set; }
    public int? FrequencyPeriodDays { get; set; }
    public int Priority { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
