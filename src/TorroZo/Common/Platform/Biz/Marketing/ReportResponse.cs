/*
 * Names a generated report by its id and its type, which is free text, and gives the time it was
 * generated.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A generated marketing analytics report.</summary>
public class ReportResponse
{
    public DbObjectId Id { get; set; }
    public string ReportType { get; set; } = string.Empty;
    public DateTime GeneratedOnUtc { get; set; }
}
