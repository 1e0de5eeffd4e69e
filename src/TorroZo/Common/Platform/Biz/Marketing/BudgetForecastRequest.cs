namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Which budget to forecast, and how many days ahead.</summary>
public class BudgetForecastRequest
{
    public string? BudgetId { get; set; }
    public int ForecastDays { get; set; } = 30;
}
