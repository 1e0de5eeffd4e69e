/*
 * Describes a scheduled report: its name, type, format and schedule as text, who receives it,
 * whether it is active, and when it runs next.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A scheduled report and its next run.</summary>
public class ScheduledReportResponse
{
    public string Id { get; set; } = string.Empty;
    public string ReportName { get; set; } = string.Empty;
    public string ReportType { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public string Schedule { get; set; } = string.Empty;
    public List<string> Recipients { get; set; } = [];
    public bool IsActive { get; set; }
    /// <summary>
    /// Nullable, so a report may have no next run.
    /// </summary>
    public DateTime? NextRunUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
