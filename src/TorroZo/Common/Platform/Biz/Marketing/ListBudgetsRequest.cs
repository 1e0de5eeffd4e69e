namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Which page of budgets to list.</summary>
public class ListBudgetsRequest
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}
