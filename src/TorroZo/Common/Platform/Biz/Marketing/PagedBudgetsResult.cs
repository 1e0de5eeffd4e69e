/*
 * Carries the budgets on one page, together with a total count and the page number and page size.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>One page of budgets.</summary>
public class PagedBudgetsResult
{
    public List<BudgetResponse> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
