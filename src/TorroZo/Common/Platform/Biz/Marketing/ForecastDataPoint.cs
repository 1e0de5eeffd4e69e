namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The projected spend and remainder of a budget on one day.</summary>
public class ForecastDataPoint
{
    public DateTime Date { get; set; }
    public decimal ProjectedSpend { get; set; }
    public decimal ProjectedRemaining { get; set; }
}
