namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Which marketing analytics report to generate.</summary>
public class GenerateReportRequest
{
    public string ReportType { get; set; } = string.Empty;
}
