/*
 * Holds a new automation's settings: trigger, conditions and actions as JSON text, an optional
 * target segment, recurrence schedule and dates. Left unset, AutomationType is Email, its first
 * member, and Tags starts as an empty list.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A new marketing automation.</summary>
public class CreateMarketingAutomationRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public AutomationType AutomationType { get; set; }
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
}
