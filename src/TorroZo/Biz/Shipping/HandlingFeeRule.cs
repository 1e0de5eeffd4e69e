namespace TorroZo.Biz.Shipping;

/// <summary>
/// The charge for one event: a fixed amount, or a rate (a fraction, 0.05 = 5 %) of the
/// transaction amount floored at the minimum and capped at the maximum.
/// </summary>
public class HandlingFeeRule
{
    public HandlingFeeEventType EventType { get; set; }

    public string LineItemName { get; set; } = string.Empty;

    public string Currency { get; set; } = string.Empty;

    public decimal? Amount { get; set; }

    public decimal? RatePercent { get; set; }

    public decimal? MinimumAmount { get; set; }

    public decimal? MaximumAmount { get; set; }
}
