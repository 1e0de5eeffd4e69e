/*
 * Holds the fields shown when automations are listed, including run counts and tags;
 * MarketingAutomationDetailResponse derives from it and adds the configuration.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A marketing automation as listed.</summary>
public class MarketingAutomationSummary
{
    /// <summary>
    /// The id as a string, while the entity behind it keeps a DbObjectId.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public AutomationType AutomationType { get; set; }
    /// <summary>
    /// An AutomationStatus, the same type as the entity's own Status.
    /// </summary>
    public AutomationStatus Status { get; set; }
    public bool IsRecurring { get; set; }
    public DateTime? LastExecutedUtc { get; set; }
    public DateTime? NextExecutionUtc { get; set; }
    public int ExecutionCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public List<string> Tags { get; set; } = [];
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
