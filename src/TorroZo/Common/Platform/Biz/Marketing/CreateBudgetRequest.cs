/*
 * Carries a new budget's fields; Allocations is nullable here, while BudgetResponse's list is
 * non-nullable and starts empty, so null and empty both need handling.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A new marketing budget for a period.</summary>
public class CreateBudgetRequest
{
    public string BudgetName { get; set; } = string.Empty;
    public string Period { get; set; } = string.Empty;
    public decimal TotalBudget { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public List<BudgetAllocation>? Allocations { get; set; }
    public decimal AlertThreshold { get; set; }
}
