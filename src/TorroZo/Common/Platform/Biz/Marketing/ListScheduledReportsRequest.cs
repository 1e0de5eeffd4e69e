namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Which page of scheduled reports to list.</summary>
public class ListScheduledReportsRequest
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
