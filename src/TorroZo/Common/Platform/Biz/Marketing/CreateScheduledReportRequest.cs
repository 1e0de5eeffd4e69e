namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A report to send to recipients on a schedule.</summary>
public class CreateScheduledReportRequest
{
    public string ReportName { get; set; } = string.Empty;
    public string ReportType { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public string Schedule { get; set; } = string.Empty;
    public List<string> Recipients { get; set; } = [];
}
