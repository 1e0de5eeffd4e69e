namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Where an exported report can be downloaded, and until when.</summary>
public class ExportReportResponse
{
    public string ReportId { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public long FileSizeBytes { get; set; }
    public DateTime ExpiresUtc { get; set; }
}
