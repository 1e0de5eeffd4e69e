namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A report of chosen metrics by chosen dimensions.</summary>
public class CustomReportRequest
{
    public string ReportName { get; set; } = string.Empty;
    public List<string> Metrics { get; set; } = [];
    public List<string> Dimensions { get; set; } = [];
}
