/*
 * Carries a budget's forecast back to the caller: its total, spend so far, daily burn rate and
 * projections, plus a day-by-day list of ForecastDataPoint values that starts empty.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A budget's projected spend at its daily burn rate.</summary>
public class BudgetForecastResponse
{
    public string BudgetId { get; set; } = string.Empty;
    public string BudgetName { get; set; } = string.Empty;
    public decimal CurrentSpend { get; set; }
    public decimal TotalBudget { get; set; }
    public decimal ProjectedSpend { get; set; }
    public decimal ProjectedRemaining { get; set; }
    public decimal DailyBurnRate { get; set; }
    public int DaysUntilDepletion { get; set; }
    public bool WillExceedBudget { get; set; }
    public List<ForecastDataPoint> ForecastData { get; set; } = [];
}
