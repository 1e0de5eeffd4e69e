/*
 * Stores one scoring rule for a merchant: the trigger event, a signed int score change, optional
 * JSON conditions, a priority and optional frequency limits.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A merchant's rule: how much an event changes a lead's score.</summary>
public class LeadScoringRule : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string TriggerEvent { get; set; } = string.Empty;
    public int ScoreChange { get; set; }
    public string? ConditionsJson { get; set; }
    public LeadScoringRuleCategory Category { get; set; }
    /// <summary>
    /// Defaults to true, so a rule created without setting it is active at once.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public int? FrequencyLimit { get; set; }
    public int? FrequencyPeriodDays { get; set; }
    public int Priority { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
