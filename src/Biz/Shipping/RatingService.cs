/*
 * Serves rate shopping for a tenant. It validates the request and returns cached ranked quotes
 * when the cache repository has an entry for the key. Otherwise it asks each carrier resolved for
 * the destination country in turn, ranks the replies and caches them. The cache holds unshifted
 * quotes with their sources, so one entry serves both checkout and admin surfaces; RateOfferShaper
 * applies the discount and source filtering on every read. LockRateAsync takes one presented offer
 * and writes its snapshot onto a shipment that has no label yet, without consulting the cache.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Shipping;
using TorroZo.Common.Platform.Tenancy;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Shipping;

/// <summary>
/// Rate shopping surface (BR-16-004). Gathers quotes from every carrier provider that serves
/// the destination and ranks them cheapest-first. Quotes are cached for five minutes against
/// tenant, lane, 1 kg weight band, currency and Incoterm; one carrier's quote failure does not
/// block the others. Hard rules 1 and 5 apply.
/// </summary>
public class RatingService : IScopedService
{
    /// <summary>
    /// Added to the current UTC time to give ExpiresAt on each new cache entry.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

    private readonly CarrierProviderRegistry _registry;
    private readonly IShippingRateCacheRepository _rateCacheRepository;
    private readonly IShipmentRepository _shipmentRepository;
    private readonly ILogger<RatingService> _logger;

    public RatingService(
        CarrierProviderRegistry registry,
        IShippingRateCacheRepository rateCacheRepository,
        IShipmentRepository shipmentRepository,
        ILogger<RatingService> logger)
    {
        _registry = registry;
        _rateCacheRepository = rateCacheRepository;
        _shipmentRepository = shipmentRepository;
        _logger = logger;
    }

    /// <summary>
    /// Present quotes for a shopping surface, ranked cheapest-first. When
    /// <paramref name="surface"/> is <see cref="RateShoppingSurface.Checkout"/> the rates carry no
    /// public audit provenance and are shifted by the tenant's configured checkout discount
    /// percentage (the caller supplies it from tenant configuration). Returns no rates when rate
    /// shopping is not enabled for the tenant (BR-16-004 default-off).
    /// </summary>
    public async Task<RateOffer[]> GetQuotesAsync(
        string tenantId,
        ShipmentQuoteRequest request,
        RateShoppingSurface surface,
        CancellationToken ct = default,
        bool rateShoppingEnabled = false,
        decimal checkoutDiscountPercent = 0m)
    {
        if (!TenantScopeValue.IsPresent(tenantId))
        {
            throw new ArgumentException("Tenant id is required", nameof(tenantId));
        }

        ArgumentNullException.ThrowIfNull(request);

        // The comparison is exact and case-sensitive, so tenant ids that differ only in case are
        // rejected.
        if (!string.Equals(tenantId, request.TenantId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Quote request does not belong to the requesting tenant (BR-07)");
        }

        // Checked here as well as in Shape, so a bad discount fails before the enabled check and
        // before any cache lookup.
        if (checkoutDiscountPercent is < 0m or > 100m)
        {
            throw new ArgumentOutOfRangeException(nameof(checkoutDiscountPercent));
        }

        // When rate shopping is disabled, the request is never validated and no carrier or cache
        // is touched.
        if (!rateShoppingEnabled)
        {
            return Array.Empty<RateOffer>();
        }

        // This must run before CacheKey, which sums parcel weights and would fail on a null parcel
        // list.
        ValidateRequest(request);

        var cacheKey = CacheKey(tenantId, request);
        var cached = await _rateCacheRepository.GetAsync(cacheKey);
        // Expiry is not checked here; any entry the repository returns is used as it is.
        if (cached is not null)
        {
            _logger.LogDebug("Rate shopping cache hit for {CacheKey}", cacheKey);
            return RateOfferShaper.Shape(cached.Offers, surface, checkoutDiscountPercent).ToArray();
        }

        var carriers = _registry.Resolve(request.DestinationCountry);
        var quotes = new List<RateQuote>();

        foreach (var carrier in carriers)
        {
            try
            {
                // Carriers are queried one after another, so the total wait is the sum of their
                // response times.
                var carrierQuotes = await carrier.QuoteRatesAsync(request, ct);
                // Zero and negative amounts are dropped so they can never rank as the cheapest
                // offer.
                quotes.AddRange(carrierQuotes.Where(q => q.Amount > 0m));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the caller's own token propagates. An
                // OperationCanceledException from anything else, such as a carrier's internal
                // timeout, falls to the handler below and is logged like any other failure.
                throw;
            }
            catch (Exception ex)
            {
                // One carrier's quote failure must not block the shopping surface.
                _logger.LogWarning(
                    ex,
                    "Carrier {Carrier} quote failed during rate shopping for tenant {Tenant}",
                    carrier.CarrierCode, tenantId);
            }
        }

        var ranked = RateOfferShaper.Rank(quotes);

        // An empty result is not cached, so the next request asks the carriers again instead of
        // serving no rates for five minutes.
        if (ranked.Count > 0)
        {
            await _rateCacheRepository.UpsertAsync(new ShippingRateCacheEntry
            {
                CacheKey = cacheKey,
                Offers = ranked,
                ExpiresAt = DateTime.UtcNow.Add(CacheTtl)
            });
        }

        // Shape ranks the already sorted list again, which leaves the order unchanged.
        return RateOfferShaper.Shape(ranked, surface, checkoutDiscountPercent).ToArray();
    }

    /// <summary>
    /// Lock the chosen rate onto the shipment (hard rule 5): carrier, service, cost, Incoterm and
    /// the rate snapshot are carried from the selection onto the shipment. Allowed only before
    /// the label exists; once a label has been created the carrier assignment is immutable
    /// (BR-16-060).
    /// </summary>
    public async Task<ShippingRateSnapshot> LockRateAsync(
        string tenantId,
        string shipmentId,
        RateOffer offer,
        CancellationToken ct = default)
    {
        if (!TenantScopeValue.IsPresent(tenantId))
        {
            throw new ArgumentException("Tenant id is required", nameof(tenantId));
        }

        if (string.IsNullOrWhiteSpace(shipmentId))
        {
            throw new ArgumentException("Shipment id is required", nameof(shipmentId));
        }

        ArgumentNullException.ThrowIfNull(offer);

        var shipment = await _shipmentRepository.GetByIdAsync(shipmentId)
            ?? throw new InvalidOperationException($"Shipment {shipmentId} was not found");

        if (!string.Equals(shipment.TenantId, tenantId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Shipment does not belong to the requesting tenant (BR-07)");
        }

        // A booked shipment has its label; any status before booking (or a cancelled one) may be
        // locked again, and each lock overwrites the previous carrier, service, cost and snapshot.
        if (shipment.ShipmentStatus is ShipmentStatus.Booked or ShipmentStatus.LabelCreated
            or ShipmentStatus.Dispatched or ShipmentStatus.InTransit or ShipmentStatus.Delivered
            or ShipmentStatus.Exception)
        {
            throw new InvalidOperationException(
                $"Carrier assignment is immutable after label creation (BR-16-060); shipment {shipmentId} is {shipment.ShipmentStatus}");
        }

        // The cost written is the offer's amount as presented, so a checkout offer carries its
        // discounted amount onto the shipment.
        var snapshot = RateOfferShaper.ToSnapshot(offer);

        shipment.CarrierCode = snapshot.CarrierCode;
        shipment.ServiceCode = snapshot.ServiceCode;
        shipment.CostAmount = snapshot.Amount;
        shipment.CostCurrency = snapshot.Currency;
        shipment.Incoterm = snapshot.Incoterm;
        shipment.RateSnapshot = snapshot;

        // On a false result the method throws, but the fetched shipment object already holds the
        // new values in memory.
        var updated = await _shipmentRepository.UpdateAsync(shipment);
        if (!updated)
        {
            throw new InvalidOperationException($"Failed to persist the rate snapshot onto shipment {shipmentId}");
        }

        _logger.LogInformation(
            "Rate snapshot locked on shipment {ShipmentId}: {Carrier}/{Service} at {Amount} {Currency}",
            shipmentId, snapshot.CarrierCode, snapshot.ServiceCode, snapshot.Amount, snapshot.Currency);

        return snapshot;
    }

    private static void ValidateRequest(ShipmentQuoteRequest request)
    {
        // A null parcel list and an empty one both fail here.
        if (request.Parcels is null || request.Parcels.Count == 0)
        {
            throw new ArgumentException("At least one parcel is required before quoting (BR-16-022)", nameof(request));
        }

        if (request.Parcels.Any(p =>
                p.WeightKg <= 0m || p.LengthCm <= 0m || p.WidthCm <= 0m || p.HeightCm <= 0m))
        {
            throw new ArgumentException(
                "Parcel dimensions and weight must be positive (BR-16-022)", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.OriginCountry)
            || string.IsNullOrWhiteSpace(request.DestinationCountry))
        {
            throw new ArgumentException("Origin and destination countries are required", nameof(request));
        }
    }

    private static string CacheKey(string tenantId, ShipmentQuoteRequest request)
    {
        var totalWeight = request.Parcels.Sum(p => p.WeightKg);
        // Weight is summed across parcels and rounded up to a whole kilogram. Parcels of 2.3 and
        // 0.4 kg total 2.7 and fall in band 3, as does a total of exactly 3.0, so every total
        // above 2 up to 3 shares one key.
        var band = Math.Ceiling(totalWeight); // 1 kg bands over the summed shipment weight
        // Besides the two countries, destination region and postal code are part of the key, with
        // missing values written as a dash. Cached quotes are therefore shared only between
        // requests to the same postal area, currency and Incoterm.
        return $"rs:{tenantId}:{request.OriginCountry}:{request.DestinationCountry}:{request.DestinationRegion ?? "-"}:{request.DestinationPostalCode ?? "-"}:{band:0}:{request.Currency}:{request.Incoterm?.ToString() ?? "-"}";
    }
}
