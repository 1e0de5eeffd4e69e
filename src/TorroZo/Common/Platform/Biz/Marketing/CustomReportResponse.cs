namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The columns and rows of a custom report.</summary>
public class CustomReportResponse
{
    public string ReportName { get; set; } = string.Empty;
    public List<string> Columns { get; set; } = [];
    public List<Dictionary<string, object>> Rows { get; set; } = [];
    public int TotalRows { get; set; }
    public DateTime GeneratedUtc { get; set; }
}
