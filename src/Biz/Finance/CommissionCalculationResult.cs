using TorroZo.Biz.OmniChannel;

namespace TorroZo.Services.Platform.Biz.Finance;

/// <summary>
/// The outcome of calculating a commission on one sale through the resolver (BR-17-001,
/// BR-17-002, BR-17-004): the effective <see cref="CommissionRate"/> applied, the
/// <see cref="CommissionAmount"/> charged on that rate, the sub-source-decided
/// <see cref="AttributionClass"/>, and the <see cref="RateBasis"/> that explains how the rate was
/// chosen (promotion derivation state vs channel-family default).
/// </summary>
public sealed class CommissionCalculationResult(
    decimal commissionRate,
    decimal commissionAmount,
    AttributionClass attributionClass,
    CommissionRateBasis rateBasis)
{
    /// <summary>The effective commission rate applied to the sale (the derivation state for a promotion).</summary>
    public decimal CommissionRate { get; } = commissionRate;

    /// <summary>
    /// The commission amount charged on the sale: <c>SaleAmount × CommissionRate</c>, deterministically
    /// rounded to 2 decimal places (midpoint rounded away from zero).
    /// </summary>
    public decimal CommissionAmount { get; } = commissionAmount;

    /// <summary>
    /// The sub-source-decided attribution class for this single sale — platform-attributed (a charged
    /// promotion) vs merchant-reported (a non-charged overlap, e.g. an ads campaign) (BR-17-004).
    /// </summary>
    public AttributionClass AttributionClass { get; } = attributionClass;

    /// <summary>How the rate was selected — a promotion's derivation state or the channel-family default.</summary>
    public CommissionRateBasis RateBasis { get; } = rateBasis;

    /// <summary>
    /// <see langword="true"/> when the sale is platform-attributed — a charged promotion sale that
    /// earned the derived rate (BR-17-004). Callers gate the platform commission charge on this flag;
    /// merchant-reported sales are recorded but charged no platform commission.
    /// </summary>
    public bool PlatformCommissionApplies => AttributionClass == AttributionClass.PlatformAttributed;
}
