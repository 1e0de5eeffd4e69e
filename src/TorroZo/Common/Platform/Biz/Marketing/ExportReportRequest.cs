namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Which report to export, and in which file format.</summary>
public class ExportReportRequest
{
    public string ReportType { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
}
