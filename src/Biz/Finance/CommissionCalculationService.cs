/*
 * Turns one sale into a commission result. The injected resolver picks the rate, attribution class
 * and basis from channel, sub-source and optional promotion state. This class only validates the
 * amount, multiplies and rounds, and it holds no state beyond the resolver and performs no I/O.
 */
using TorroZo.Biz.OmniChannel;
using TorroZo.Biz.Pricing;

namespace TorroZo.Services.Platform.Biz.Finance;

/// <summary>
/// Pure commission calculator (BR-17-001, BR-17-002, BR-17-004, TR-17-001).
///
/// This class provides the deterministic <b>sales-commission</b> model for the omni-channel: given a
/// channel, sub-source, and sale amount it selects the effective rate (via
/// <see cref="CommissionRateResolver"/>, with the derived-state override) and computes the commission
/// amount (<c>SaleAmount × CommissionRate</c>, 2dp). No I/O — a testable domain service.
/// </summary>
public class CommissionCalculationService(CommissionRateResolver resolver) : IScopedService
{
    /// <summary>
    /// Calculates the commission for one sale. Composes the two business rules:
    /// <list type="bullet">
    ///   <item><b>Rate selection (BR-17-002):</b> the channel family default, overridden by a
    ///         deterministic promotion-state derivation when <paramref name="promotionState"/> is
    ///         supplied (e.g. a charged promotion sale).</item>
    ///   <item><b>Amount (BR-17-001):</b> <c>SaleAmount × CommissionRate</c> rounded to 2dp.</item>
    ///   <item><b>Sub-source decide (BR-17-004):</b> the sub-source carries its charging decision —
    ///         platform-attributed vs merchant-reported — and is echoed as
    ///         <see cref="CommissionCalculationResult.AttributionClass"/>.</item>
    /// </list>
    /// </summary>
    /// <param name="channel">The sales channel family (drives the channel default).</param>
    /// <param name="subSource">The sub-source carrying its charging decision.</param>
    /// <param name="saleAmount">The sale amount (must be ≥ 0).</param>
    /// <param name="promotionState">
    /// The derived promotion commission state, or <see langword="null"/> for sales outside a promotion
    /// context (channel default applies).
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException">If <paramref name="saleAmount"/> is negative.</exception>
    public CommissionCalculationResult Calculate(
        SalesChannelType channel,
        string subSource,
        decimal saleAmount,
        PromotionCommissionState? promotionState = null)
    {
        // Zero is accepted and yields a zero commission; only negative amounts are refused, and
        // they are refused before the resolver is called.
        if (saleAmount < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(saleAmount), "Sale amount must be non-negative.");
        }

        var resolution = resolver.Resolve(CommissionRateQuery.For(channel, subSource, promotionState));

        // Rounding is to 2 places with midpoints away from zero. At a 0.05 rate, 10.10 gives
        // 0.505, which becomes 0.51, where default banker's rounding would give 0.50. At 0.125,
        // 19.99 gives 2.49875, which becomes 2.50.
        var commissionAmount = decimal.Round(
            saleAmount * resolution.Rate,
            2,
            MidpointRounding.AwayFromZero);

        // Rate, attribution class and basis pass through from the resolver unchanged; only the
        // amount is computed here.
        return new CommissionCalculationResult(resolution.Rate, commissionAmount, resolution.AttributionClass, resolution.Basis);
    }
}
