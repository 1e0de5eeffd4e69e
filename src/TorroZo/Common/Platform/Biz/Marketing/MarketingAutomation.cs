/*
 * Stores a merchant's marketing automation: what sets it off, its conditions and actions as JSON
 * text, an optional target segment, start and end dates and recurrence, and running counts of its
 * runs with the time and result of the last one.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A merchant's automated marketing workflow: its trigger, conditions, actions and run counts.</summary>
public class MarketingAutomation : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public AutomationType AutomationType { get; set; }
    /// <summary>
    /// The new modifier hides a Status inherited from BaseEntity, so code that holds the object as
    /// a BaseEntity reads the base property, not this one.
    /// </summary>
    public new AutomationStatus Status { get; set; }
    /// <summary>
    /// This and the other JSON fields are plain strings, and this type does not check their shape.
    /// </summary>
    public string? TriggerConfigJson { get; set; }
    public string? ConditionsJson { get; set; }
    public string? ActionsJson { get; set; }
    public DbObjectId? TargetSegmentId { get; set; }
    public bool IsRecurring { get; set; }
    public string? RecurrenceScheduleJson { get; set; }
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
    public int Priority { get; set; }
    public List<string> Tags { get; set; } = [];
    public int ExecutionCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public DateTime? LastExecutedUtc { get; set; }
    public DateTime? NextExecutionUtc { get; set; }
    public string? LastExecutionResultJson { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
    public DbObjectId CreatedBy { get; set; }
}
