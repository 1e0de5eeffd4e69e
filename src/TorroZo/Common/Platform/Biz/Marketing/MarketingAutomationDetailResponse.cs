/*
 * Extends the listed summary of an automation with its owner, its JSON trigger, condition, action
 * and schedule text, its date window, its priority and its last result.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A marketing automation with its configuration and last result.</summary>
public class MarketingAutomationDetailResponse : MarketingAutomationSummary
{
    /// <summary>
    /// Ids here are strings, where the MarketingAutomation entity holds DbObjectId values;
    /// TargetSegmentId is null when there is no segment.
    /// </summary>
    public string OwnerMerchantId { get; set; } = string.Empty;
    public string? TriggerConfigJson { get; set; }
    public string? ConditionsJson { get; set; }
    public string? ActionsJson { get; set; }
    public string? TargetSegmentId { get; set; }
    public string? RecurrenceScheduleJson { get; set; }
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
    public string? LastExecutionResultJson { get; set; }
    public int Priority { get; set; }
}
