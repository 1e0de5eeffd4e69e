/*
 * Orders carrier quotes cheapest first and turns them into offers for a given shopping surface. It
 * also converts a chosen offer into the snapshot stored against an order, return or shipment.
 * Shape always ranks through Rank, so its output keeps that order, and ToSnapshot takes one of
 * Shape's offers.
 */
using TorroZo.Biz.Shipping;

namespace TorroZo.Services.Platform.Biz.Shipping;

/// <summary>
/// A rate on the shopping page, with the Incoterm and the quoted duties and taxes it carries.
/// </summary>
public sealed record RateOffer(
    string CarrierCode,
    string ServiceCode,
    string ServiceName,
    decimal Amount,
    string Currency,
    string DeliveryEstimate,
    int EstimatedDeliveryDays,
    Incoterm? Incoterm = null,
    decimal? QuotedDuties = null,
    decimal? QuotedTaxes = null,
    RateSource? Source = null);

/// <summary>
/// Turns quoted service levels into the rates a rate-shopping surface presents: ranked
/// cheapest-first, after the checkout discount where the surface is the customer checkout, and
/// as the snapshot an order or return carries forward.
/// </summary>
public static class RateOfferShaper
{
    /// <summary>
    /// Rank quotes cheapest-first (hard rule 1), ties broken by estimated delivery days, then
    /// carrier and then service.
    /// </summary>
    public static List<RateQuote> Rank(IEnumerable<RateQuote> quotes)
    {
        ArgumentNullException.ThrowIfNull(quotes);

        // OrderBy and ThenBy are stable, so only quotes equal on all four keys keep their input
        // order. Carrier and service codes compare case-insensitively.
        return quotes
            .OrderBy(q => q.Amount)
            .ThenBy(q => q.EstimatedDeliveryDays)
            .ThenBy(q => q.CarrierCode, StringComparer.OrdinalIgnoreCase)
            .ThenBy(q => q.ServiceCode, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Rank and present quotes as rates: <see cref="RateShoppingSurface.Checkout"/> quotes are
    /// shifted by <paramref name="checkoutDiscountPercent"/> and carry no audit provenance (a
    /// customer never sees which provider priced them);
    /// <see cref="RateShoppingSurface.AdminRateShopping"/> quotes are presented unshifted with
    /// their source.
    /// </summary>
    public static List<RateOffer> Shape(
        IEnumerable<RateQuote> quotes,
        RateShoppingSurface surface,
        decimal checkoutDiscountPercent = 0m)
    {
        ArgumentNullException.ThrowIfNull(quotes);

        // Both bounds are inclusive, and a discount of 100 gives a checkout amount of zero.
        if (checkoutDiscountPercent < 0m || checkoutDiscountPercent > 100m)
        {
            throw new ArgumentOutOfRangeException(
                nameof(checkoutDiscountPercent), "Checkout discount must be between 0 and 100 percent");
        }

        // Only Amount is discounted; duties and taxes pass through unchanged. For example, 12.35
        // at 15 percent gives 10.4975, which rounds to 10.50. At 50 percent, 0.25 gives 0.125,
        // which rounds away from zero to 0.13 rather than 0.12. A surface that is neither Checkout
        // nor AdminRateShopping keeps the quoted amount but drops the source.
        return Rank(quotes)
            .Select(q => new RateOffer(
                q.CarrierCode,
                q.ServiceCode,
                q.ServiceName,
                surface == RateShoppingSurface.Checkout
                    ? decimal.Round(q.Amount * (1m - checkoutDiscountPercent / 100m), 2, MidpointRounding.AwayFromZero)
                    : q.Amount,
                q.Currency,
                q.DeliveryEstimate,
                q.EstimatedDeliveryDays,
                q.Incoterm,
                q.QuotedDuties,
                q.QuotedTaxes,
                Source: surface == RateShoppingSurface.AdminRateShopping ? q.Source : null))
            .ToList();
    }

    /// <summary>
    /// Persist the selected offer as the snapshot an order or return carries forward (light-rate
    /// contract): carrier, service, amount, currency, source, Incoterm, quoted duties and
    /// taxes, quoted-at.
    /// </summary>
    public static ShippingRateSnapshot ToSnapshot(RateOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);

        // Checkout offers arrive with no source, so their snapshot records LiveApi. QuotedAt is
        // the time of this conversion, not the time the carrier quoted.
        return new ShippingRateSnapshot
        {
            CarrierCode = offer.CarrierCode,
            ServiceCode = offer.ServiceCode,
            MethodName = offer.ServiceName,
            Amount = offer.Amount,
            Currency = offer.Currency,
            Source = offer.Source ?? RateSource.LiveApi,
            Incoterm = offer.Incoterm,
            QuotedDuties = offer.QuotedDuties,
            QuotedTaxes = offer.QuotedTaxes,
            QuotedAt = DateTime.UtcNow
        };
    }
}
