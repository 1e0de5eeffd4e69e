namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The share of a marketing budget given to one channel.</summary>
public class BudgetAllocation
{
    public string Channel { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}
