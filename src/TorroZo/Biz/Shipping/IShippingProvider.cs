namespace TorroZo.Biz.Shipping;

/// <summary>
/// One carrier's integration: rates, booking, cancellation, label reprint and tracking through the
/// carrier's own API, for the destination countries it serves.
/// </summary>
public interface IShippingProvider
{
    /// <summary>The carrier's code in lower case, e.g. "dhl".</summary>
    string CarrierCode { get; }

    bool SupportsWebhooks { get; }

    /// <summary>ISO-2 destination countries the carrier serves.</summary>
    IReadOnlyList<string> SupportedCountries { get; }

    Task<RateQuote[]> QuoteRatesAsync(ShipmentQuoteRequest request, CancellationToken ct);

    Task<BookingResult> BookShipmentAsync(BookingRequest request, CancellationToken ct);

    Task<bool> CancelShipmentAsync(string carrierShipmentId, CancellationToken ct);

    Task<LabelContent> PrintLabelAsync(string carrierLabelId, LabelFormat format, CancellationToken ct);

    Task<TrackingEvent[]> TrackAsync(string trackingNumber, CancellationToken ct);

    Task<BookingResult> CreateReturnAsync(ReturnBookingRequest request, CancellationToken ct);

    Task<ManifestResult> ManifestAsync(IEnumerable<string> carrierShipmentIds, CancellationToken ct);
}
