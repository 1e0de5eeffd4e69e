namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A page of an automation's run log, with its number of runs.</summary>
public class AutomationLogsResponse
{
    public string AutomationId { get; set; } = string.Empty;
    public string AutomationName { get; set; } = string.Empty;
    public List<AutomationExecutionLogEntry> Logs { get; set; } = [];
    public int TotalExecutions { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
