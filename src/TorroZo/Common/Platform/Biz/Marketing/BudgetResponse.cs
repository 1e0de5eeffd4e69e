/*
 * Returns one marketing budget with its totals, its period bounds, an alert threshold and a list
 * of per-channel BudgetAllocation entries that starts empty; its Id is a string, not a DbObjectId.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A marketing budget with what is spent and left of it.</summary>
public class BudgetResponse
{
    public string Id { get; set; } = string.Empty;
    public string BudgetName { get; set; } = string.Empty;
    public string Period { get; set; } = string.Empty;
    public decimal TotalBudget { get; set; }
    public decimal SpentAmount { get; set; }
    public decimal RemainingAmount { get; set; }
    public decimal UtilizationPercentage { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public List<BudgetAllocation> Allocations { get; set; } = [];
    public decimal AlertThreshold { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
