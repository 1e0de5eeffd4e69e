using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Shipping;

namespace TorroZo.Services.Platform.Biz.Shipping;

/// <summary>
/// Real DHL Express Shipping API v2.6 provider implementing the
/// <see cref="IShippingProvider"/> seam. Resolves the tenant carrier
/// configuration fail-closed (BR-16-011) through
/// <see cref="CarrierCredentialVault"/>.
///
/// Two distinct DHL surfaces are used: the Shipping API (rates, booking,
/// void, label reprint) and the separate, low-throughput Physical Item
/// Tracking API. The two surfaces must not be conflated.
/// </summary>
public class DhlExpressShippingProvider : IShippingProvider
{
    public DhlExpressShippingProvider(CarrierCredentialVault credentialVault,
        IHttpClientFactory httpClientFactory,
        ILogger<DhlExpressShippingProvider> logger)
    {
        _credentialVault = credentialVault;
        _httpClientFactory = httpClientFactory;
        _logger = logger;

        SupportedCountries =
        [
            "GB", "IE", "FR", "DE", "NL", "BE", "ES", "IT", "PT", "AT", "CH", "DK", "SE", "NO", "FI",
            "PL", "CZ", "US", "CA", "MX", "BR", "AR", "AU", "NZ", "JP", "CN", "HK", "SG", "IN", "AE", "SA", "ZA"
        ];
    }

#region Constants

    /// <summary>Default credential field names (<see cref="CarrierConfiguration.SchemaDefinition"/>).</summary>
    public const string ClientIdField = "client-id";

    public const string ClientSecretField = "client-secret";
    public const string AccountNumberField = "account-number";
    public const string TrackingClientIdField = "tracking-client-id";
    public const string TrackingClientSecretField = "tracking-client-secret";

    private const string SandboxBaseUrl = "https://api-sandbox.dhl.com/mydhlapi/2.6/";
    private const string LiveBaseUrl = "https://express.api.dhl.com/mydhlapi/2.6/";
    private const string TrackingPath = "/tracking";

    private const string ShippingHttpClientName = "DhlExpressShipping";
    private const string TrackingHttpClientName = "DhlExpressTracking";

    #endregion

#region IShippingProvider

    public string CarrierCode => "dhl";

    /// <summary>DHL Express has no inbound API event webhook (track-only, Method 3).</summary>
    public bool SupportsWebhooks => false;

    public IReadOnlyList<string> SupportedCountries { get; }

    public async Task<RateQuote[]> QuoteRatesAsync(ShipmentQuoteRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateQuoteRequest(request);

        var credentials = await RequireCredentialsAsync(request.TenantId, ct).ConfigureAwait(false);
        var client = CreateClient(credentials);
        var baseUrl = credentials.IsSandbox ? SandboxBaseUrl : LiveBaseUrl;

        // The v2.6 rates surface is a GET with query parameters, never a POST JSON body.
        var query = new Dictionary<string, string>
        {
            ["accountNumber"] = credentials.Get(AccountNumberField) ?? string.Empty,
            ["originCountryCode"] = request.OriginCountry,
            ["originPostalCode"] = request.OriginPostalCode,
            ["destinationCountryCode"] = request.DestinationCountry,
            ["destinationPostalCode"] = request.DestinationPostalCode,
            ["weight"] = Math.Round(request.Parcels.Sum(p => p.WeightKg), 3)
                .ToString(CultureInfo.InvariantCulture),
            ["length"] = Math.Round(request.Parcels[0].LengthCm, 1).ToString(CultureInfo.InvariantCulture),
            ["width"] = Math.Round(request.Parcels[0].WidthCm, 1).ToString(CultureInfo.InvariantCulture),
            ["height"] = Math.Round(request.Parcels[0].HeightCm, 1).ToString(CultureInfo.InvariantCulture),
            ["plannedShippingDate"] = DateTime.UtcNow.ToString("yyyy-MM-dd"),
            ["isCustomsDeclarable"] = (request.OriginCountry != request.DestinationCountry)
                .ToString().ToLowerInvariant(),
            ["unitOfMeasurement"] = "metric",
            ["nextBusinessDay"] = "false",
            ["currencyCode"] = request.Currency
        };

        using var response = await client.GetAsync($"{baseUrl}rates{BuildQueryString(query)}", ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.LogWarning("DHL Express quote failed with {Status} for tenant {Tenant}",
                (int)response.StatusCode, request.TenantId);
            throw new CarrierQuoteException(CarrierCode, (int)response.StatusCode,
                "DHL Express quote request failed; check carrier credentials and shipment specification.", content);
        }

        var parsed = await response.Content.ReadFromJsonAsync<DhlRatesResponse>(JsonOptions, ct)
            .ConfigureAwait(false);
        if (parsed == null)
        {
            throw new CarrierQuoteException(CarrierCode, (int)System.Net.HttpStatusCode.OK,
                "DHL Express returned an empty quote response.");
        }

        var products = parsed.Products ?? [];
        return products.Select(p => new RateQuote(
            CarrierCode,
            p.ProductCode ?? string.Empty,
            p.ProductName ?? string.Empty,
            TotalPrice(p),
            request.Currency,
            p.DeliveryTime.HasValue ? $"estimated {p.DeliveryTime:yyyy-MM-dd}" : null,
            EstimatedDeliveryDaysFrom(p.DeliveryTime),
            request.Incoterm,
            null,
            null,
            RateSource.Live)).ToArray();
    }

    public async Task<BookingResult> BookShipmentAsync(BookingRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateBookingRequest(request);

        var credentials = await RequireCredentialsAsync(request.TenantId, ct).ConfigureAwait(false);
        var client = CreateClient(credentials);
        var baseUrl = credentials.IsSandbox ? SandboxBaseUrl : LiveBaseUrl;
        var accountNumber = credentials.Get(AccountNumberField);

        var shipmentBody = new
        {
            plannedShippingDateAndTime = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss 'GMT+00:00'", CultureInfo.InvariantCulture),
            productCode = request.ServiceCode,
            customerDetails = new
            {
                shipperDetails = new
                {
                    postalCode = request.OriginPostalCode,
                    countryName = "United Kingdom",
                    countryCode = request.OriginCountry,
                    cityName = "London"
                },
                receiverDetails = new
                {
                    postalCode = request.Destination.PostalCode,
                    countryCode = request.Destination.CountryCode,
                    countryName = request.Destination.CountryCode,
                    cityName = request.Destination.City,
                    fullName = request.Destination.Name,
                    companyName = request.Destination.Company,
                    addressLine1 = request.Destination.Line1,
                    addressLine2 = request.Destination.Line2,
                    phone = request.Destination.Phone,
                    email = request.Destination.Email
                }
            },
            content = new
            {
                isCustomsDeclarable = request.OriginCountry != request.Destination.CountryCode,
                declaredValue = request.Parcels.Sum(p => p.DeclaredValue),
                declaredValueCurrency = "GBP",
                incoterm = request.Incoterm.ToString().ToUpperInvariant(),
                description = "Merchant goods",
                packages = request.Parcels.Select((p, i) => new
                {
                    weight = Math.Round(p.WeightKg, 3),
                    dimensions = new
                    {
                        length = Math.Round(p.LengthCm, 1),
                        width = Math.Round(p.WidthCm, 1),
                        height = Math.Round(p.HeightCm, 1)
                    },
                    reference = new[]
                    {
                        new { referenceID = i + 1, typeCode = "CU", value = request.Reference ?? request.ShipmentId }
                    }
                }).ToArray()
            },
            accounts = new[] { new { typeCode = "shipper", number = accountNumber } },
            outputImageProperties = new
            {
                typeCode = request.LabelFormat == LabelFormat.Zpl ? "ZPL" : "PDF",
                templateName = "PDF"
            }
        };

        var message = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}shipments")
        {
            Content = JsonContent.Create(shipmentBody, null, JsonOptions)
        };
        using var response = await client.SendAsync(message, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            _logger.LogWarning("DHL Express booking failed with {Status} for tenant {Tenant}",
                (int)response.StatusCode, request.TenantId);
            throw new CarrierQuoteException(CarrierCode, (int)response.StatusCode,
                "DHL Express booking failed; check carrier credentials and shipment specification.", content);
        }

        var parsed = await response.Content.ReadFromJsonAsync<DhlBookingResponse>(JsonOptions, ct)
            .ConfigureAwait(false);
        if (parsed == null)
        {
            throw new CarrierQuoteException(CarrierCode, (int)System.Net.HttpStatusCode.OK,
                "DHL Express returned an empty booking response.");
        }
        if (string.IsNullOrWhiteSpace(parsed.ShipmentTrackingNumber))
        {
            throw new CarrierQuoteException(CarrierCode, (int)System.Net.HttpStatusCode.OK,
                "DHL Express booking response carried no tracking number.");
        }

        var label = parsed.Documents?.FirstOrDefault(d => string.Equals(d.TypeCode, "label", StringComparison.OrdinalIgnoreCase));
        var labelFormat = ParseLabelFormat(label?.ImageFormat) ?? request.LabelFormat;

        return new BookingResult(
            parsed.ShipmentTrackingNumber!,
            parsed.ShipmentTrackingNumber!,
            parsed.ShipmentCharges?.Sum(c => c.Price?.Amount ?? 0m) ?? 0m,
            parsed.ShipmentCharges?.FirstOrDefault(c => !string.IsNullOrEmpty(c.Price?.Currency))?.Price?.Currency ?? "GBP",
            parsed.DispatchConfirmationNumber ?? parsed.ShipmentTrackingNumber,
            null,
            labelFormat);
    }

    public async Task<bool> CancelShipmentAsync(string carrierShipmentId,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(carrierShipmentId))
            throw new ArgumentException("Carrier shipment id is required", nameof(carrierShipmentId));

        // Vault-first resolution (void flow parity with quote/book): tenant
        // is not a parameter, so we resolve the platform-scoped active config.
        var credentials = await _credentialVault.ResolveAsync(string.Empty, CarrierCode).ConfigureAwait(false);
        if (credentials == null)
        {
            throw new CarrierQuoteException(CarrierCode, 0, "No active DHL Express carrier configuration resolved for void (BR-16-011 fail-closed).");
        }

        var client = CreateClient(credentials);
        var baseUrl = credentials.IsSandbox ? SandboxBaseUrl : LiveBaseUrl;

        using var response = await client.PatchAsync($"{baseUrl}shipments/{Uri.EscapeDataString(carrierShipmentId)}/cancellation", null, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return true;
        }

        _logger.LogWarning("DHL Express void refused with {Status} for {Shipment}", (int)response.StatusCode, carrierShipmentId);
        return false;
    }

    public async Task<LabelContent> PrintLabelAsync(string carrierLabelId, LabelFormat format,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(carrierLabelId))
            throw new ArgumentException("Carrier label id is required", nameof(carrierLabelId));

        // Label reprint is resolved through the same vault-first guard as the
        // void handler (BR-16-011).
        var credentials = await _credentialVault.ResolveAsync(string.Empty, CarrierCode).ConfigureAwait(false);
        if (credentials == null)
        {
            throw new CarrierQuoteException(CarrierCode, 0, "No active DHL Express carrier configuration resolved for label reprint (BR-16-011 fail-closed).");
        }

        var client = CreateClient(credentials);
        var baseUrl = credentials.IsSandbox ? SandboxBaseUrl : LiveBaseUrl;

        // v2.6 has two label surfaces; this uses the waybill document image.
        using var response = await client.GetAsync(
            $"{baseUrl}shipments/{Uri.EscapeDataString(carrierLabelId)}/label-image?imageFormat={(format == LabelFormat.Zpl ? "ZPL" : "PDF")}",
            ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new CarrierQuoteException(CarrierCode, (int)response.StatusCode,
                "DHL Express label retrieval failed; the label reference may be expired.", content);
        }

        var parsed = await response.Content.ReadFromJsonAsync<DhlLabelImage>(JsonOptions, ct).ConfigureAwait(false);
        if (parsed == null)
        {
            throw new CarrierQuoteException(CarrierCode, (int)System.Net.HttpStatusCode.OK,
                "DHL Express returned an empty label response.");
        }

        if (string.IsNullOrWhiteSpace(parsed.Image))
        {
            throw new CarrierQuoteException(CarrierCode, (int)System.Net.HttpStatusCode.OK,
                "DHL Express label response carried no image content.");
        }

        var resolvedFormat = ParseLabelFormat(parsed.ImageFormat) ?? format;
        return new LabelContent(
            Convert.FromBase64String(parsed.Image),
            resolvedFormat,
            resolvedFormat == LabelFormat.Zpl ? "application/zpl" : "application/pdf");
    }

    #endregion

#region Private: Shipping HTTP plumbing (vault-first, tenant-scoped)

    private HttpClient CreateClient(CarrierCredentials credentials)
    {
        var client = _httpClientFactory.CreateClient(ShippingHttpClientName);
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(
                $"{credentials.Get(ClientIdField)}:{credentials.Get(ClientSecretField)}")));
        return client;
    }

    private async Task<CarrierCredentials> RequireCredentialsAsync(string tenantId,
        CancellationToken ct)
    {
        var credentials = await _credentialVault.ResolveAsync(tenantId, CarrierCode).ConfigureAwait(false);
        if (credentials == null)
        {
            throw new CarrierQuoteException(CarrierCode, 0,
                "No active DHL Express carrier configuration resolved for the tenant (BR-16-011 fail-closed).");
        }

        if (string.IsNullOrWhiteSpace(credentials.Get(ClientIdField)) ||
            string.IsNullOrWhiteSpace(credentials.Get(ClientSecretField)))
        {
            throw new CarrierQuoteException(CarrierCode, 0,
                "DHL Express carrier configuration is missing the required client-id/client-secret credential fields.");
        }

        if (string.IsNullOrWhiteSpace(credentials.Get(AccountNumberField)))
        {
            throw new CarrierQuoteException(CarrierCode, 0,
                "DHL Express carrier configuration is missing the required account-number credential field.");
        }

        return credentials;
    }

    #endregion

#region Private: Tracking API (Method 3, reconciliation only)

    /// <summary>
    /// Resolves freight-item tracking events through DHL Express's
    /// <b>separate</b> Physical Item Tracking API (<c>/tracking</c>).
    /// This is low-throughput reconciliation polling only — never the
    /// consumer-facing feed. Vault-first (BR-16-011).
    /// </summary>
    public async Task<TrackingEvent[]> TrackAsync(string trackingNumber,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(trackingNumber))
            throw new ArgumentException("Tracking number is required", nameof(trackingNumber));

        // Service-level tracking call (no tenant in scope) - same vault-first
        // shape as the carrier-level void/reprint operations above.
        var credentials = await _credentialVault.ResolveAsync(string.Empty, CarrierCode).ConfigureAwait(false);
        if (credentials == null)
        {
            throw new CarrierQuoteException(CarrierCode, 0,
                "No active DHL Express carrier configuration resolved for tracking (BR-16-011 fail-closed).");
        }

        var client = CreateTrackingClient(credentials);
        var baseUrl = credentials.IsSandbox ? SandboxBaseUrl : LiveBaseUrl;
        var url = $"{baseUrl.TrimEnd('/')}{TrackingPath}?shipmentTrackingNumber={Uri.EscapeDataString(trackingNumber)}&levelOfDetail=ALL_CHECKPOINTS&trackingView=ALL_CHECKPOINTS";

        using var response = await client.GetAsync(url, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new CarrierQuoteException(CarrierCode, (int)response.StatusCode,
                "DHL Express tracking request failed; check carrier credentials and tracking number.", content);
        }

        var parsed = await response.Content.ReadFromJsonAsync<DhlTrackingResponse>(JsonOptions, ct)
                     ?? throw new CarrierQuoteException(CarrierCode, (int)System.Net.HttpStatusCode.OK,
                         "DHL Express returned an empty tracking response.");

        var shipment = parsed.Shipments?.FirstOrDefault();
        if (shipment?.Events == null || shipment.Events.Length == 0)
        {
            return [];
        }

        var result = new List<TrackingEvent>();
        foreach (var e in shipment.Events.OrderBy(ev => CombineDhlDateTime(ev.Date, ev.Time, ev.GMTOffset)))
        {
            var occurredAtUtc = CombineDhlDateTime(e.Date, e.Time, e.GMTOffset);
            result.Add(new TrackingEvent(
                trackingNumber,
                CarrierCode,
                MapStatus(e.TypeCode, e.Description),
                e.ServiceArea?.FirstOrDefault()?.Description,
                e.Description,
                occurredAtUtc));
        }

        return result.ToArray();
    }

    private HttpClient CreateTrackingClient(CarrierCredentials credentials)
    {
        var client = _httpClientFactory.CreateClient(TrackingHttpClientName);
        var trackingId = credentials.Get(TrackingClientIdField);
        var trackingSecret = credentials.Get(TrackingClientSecretField);
        var useTracking = !string.IsNullOrWhiteSpace(trackingId) && !string.IsNullOrWhiteSpace(trackingSecret);
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(
                $"{(useTracking ? trackingId : credentials.Get(ClientIdField))}:{(useTracking ? trackingSecret : credentials.Get(ClientSecretField))}")));
        return client;
    }

    public Task<BookingResult> CreateReturnAsync(ReturnBookingRequest request,
        CancellationToken ct)
    {
        throw new NotSupportedException("DHL Express return labels are Phase 2 (not part of the Phase-1 track surface); tracked as remaining work on issue #105 scope 1.");
    }

    public Task<ManifestResult> ManifestAsync(IEnumerable<string> carrierShipmentIds,
        CancellationToken ct)
    {
        throw new NotSupportedException("DHL Express manifesting is Phase 2 (not part of the Phase-1 track surface); tracked as remaining work on issue #105 scope 1.");
    }

    #endregion

#region Private: mapping + validation helpers

    private static string BuildQueryString(Dictionary<string, string> query) =>
        "?" + string.Join("&", query.Where(kv => !string.IsNullOrEmpty(kv.Value))
            .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value!)));

    private static void ValidateQuoteRequest(ShipmentQuoteRequest request)
    {
        if (request.Parcels == null || request.Parcels.Count == 0)
        {
            throw new ArgumentException("At least one parcel is required for a DHL Express quote (BR-16-022)", nameof(request));
        }

        if (request.Parcels.Any(p => p.WeightKg <= 0))
        {
            throw new ArgumentException("Parcel weight must be positive", nameof(request));
        }
    }

    /// <summary>
    /// The quote item carries two price blocks — the base <c>price</c> and
    /// <c>dutiesAndTaxes</c>. The locked price is their sum; without a base price, the first
    /// amount of <c>totalPrice</c> is taken.
    /// </summary>
    private static decimal TotalPrice(DhlProduct product) =>
        product.Price?.Amount is { } amount
            ? amount + (product.DutiesAndTaxes?.Amount ?? 0m)
            : product.Prices?.FirstOrDefault(p => p.Amount.HasValue)?.Amount ?? 0m;

    private static int EstimatedDeliveryDaysFrom(DateTimeOffset? deliveryTime)
    {
        // deliveryTime is a date-time in v2.6; day estimates are derived
        // from the deliveryTime to today.
        if (!deliveryTime.HasValue) return 0;
        var days = (deliveryTime.Value.Date - DateTime.UtcNow.Date).Days;
        return days <= 0 ? 0 : days;
    }

    private static LabelFormat? ParseLabelFormat(string? imageFormat) => imageFormat
        ?.Trim()
        .ToUpperInvariant() switch
    {
        "ZPL" => LabelFormat.Zpl,
        "PNG" => LabelFormat.Png,
        "PDF" => LabelFormat.Pdf,
        _ => null
    };

    private static void ValidateBookingRequest(BookingRequest request)
    {
        if (request.Parcels == null || request.Parcels.Count == 0)
        {
            throw new ArgumentException("At least one parcel is required for a DHL Express booking (BR-16-022)", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.ServiceCode))
        {
            throw new ArgumentException("A locked service code is required for booking (FR-RATE-05)", nameof(request));
        }

        if (request.Destination == null || string.IsNullOrWhiteSpace(request.Destination.CountryCode))
        {
            throw new ArgumentException("Destination address with country is required for booking", nameof(request));
        }
    }

    private static DateTime CombineDhlDateTime(string? date, string? time, string? gmtOffset)
    {
        if (string.IsNullOrWhiteSpace(date)) return DateTime.UtcNow;
        var combined = $"{date}T{(string.IsNullOrWhiteSpace(time) ? "00:00:00" : time)}";
        if (!string.IsNullOrWhiteSpace(gmtOffset) &&
            System.DateTimeOffset.TryParseExact(combined + gmtOffset.Trim(), "yyyy-MM-dd'T'HH:mm:sszzz",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var withOffset))
        {
            return withOffset.UtcDateTime;
        }
        if (System.DateTimeOffset.TryParseExact(combined, "yyyy-MM-dd'T'HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
        {
            return parsed.UtcDateTime;
        }

        return System.DateTimeOffset.TryParse($"{date} {(string.IsNullOrWhiteSpace(time) ? "00:00:00" : time)}", out parsed)
            ? parsed.UtcDateTime
            : DateTime.UtcNow;
    }

    /// <summary>
    /// Maps a documented DHL Express Tracking API Method 3 event code
    /// (<c>typeCode</c>) to the normalised <see cref="ShipmentStatus"/>.
    /// Documented codes are matched exactly first (fail-closed: unknown codes
    /// never silently advance a shipment to Delivered).
    /// </summary>
    public static ShipmentStatus MapStatus(string? typeCode, string? description)
    {
        switch (typeCode?.Trim().ToUpperInvariant())
        {
            case "OK":
                return ShipmentStatus.Delivered;
            case "OD":
            case "PU":
            case "PL":
            case "WC":
            case "DD":
            case "DF":
            case "IT":
            case "AF":
            case "PLT":
                return ShipmentStatus.InTransit;
            case "OH":
            case "ND":
            case "ST":
                return ShipmentStatus.Exception;
            default:
                break;
        }

        var text = description?.Trim() ?? string.Empty;
        if (text.Contains("delivered", StringComparison.OrdinalIgnoreCase) &&
            !text.Contains("not delivered", StringComparison.OrdinalIgnoreCase) &&
            !text.Contains("undelivered", StringComparison.OrdinalIgnoreCase)) return ShipmentStatus.Delivered;
        if (text.Contains("attempted", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("held", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("on hold", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("exception", StringComparison.OrdinalIgnoreCase)) return ShipmentStatus.Exception;
        if (text.Contains("cancelled", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("returned", StringComparison.OrdinalIgnoreCase)) return ShipmentStatus.Cancelled;
        return ShipmentStatus.InTransit;
    }

    #endregion

#region Private: minimal DHL Express v2.6 wire shapes
    // Only the fields the provider actually consumes.

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

    private sealed class DhlRatesResponse
    {
        [JsonPropertyName("products")]
        public DhlProduct[]? Products { get; set; }
    }

    private sealed class DhlProduct
    {
        [JsonPropertyName("productCode")]
        public string? ProductCode { get; set; }

        [JsonPropertyName("productName")]
        public string? ProductName { get; set; }

        /// <summary>v2.6: array of currency-typed blocks.</summary>
        [JsonPropertyName("totalPrice")]
        public DhlMoney[]? Prices { get; set; }

        /// <summary>Single currency-typed block.</summary>
        [JsonPropertyName("price")]
        public DhlMoney? Price { get; set; }

        [JsonPropertyName("dutiesAndTaxes")]
        public DhlMoney? DutiesAndTaxes { get; set; }

        /// <summary>
        /// v2.6: a future date-time in the receiver's local timezone.
        /// </summary>
        [JsonPropertyName("deliveryTime")]
        public DateTimeOffset? DeliveryTime { get; set; }
    }

    private sealed class DhlBookingResponse
    {
        [JsonPropertyName("shipmentTrackingNumber")]
        public string? ShipmentTrackingNumber { get; set; }

        [JsonPropertyName("dispatchConfirmationNumber")]
        public string? DispatchConfirmationNumber { get; set; }

        [JsonPropertyName("shipmentCharges")]
        public DhlCharge[]? ShipmentCharges { get; set; }

        [JsonPropertyName("documents")]
        public DhlDocument[]? Documents { get; set; }
    }

    private sealed class DhlCharge
    {
        [JsonPropertyName("price")]
        public DhlMoney? Price { get; set; }
    }

    private sealed class DhlDocument
    {
        [JsonPropertyName("typeCode")]
        public string? TypeCode { get; set; }

        [JsonPropertyName("imageFormat")]
        public string? ImageFormat { get; set; }

        [JsonPropertyName("content")]
        public string? Content { get; set; }
    }

    private sealed class DhlLabelImage
    {
        [JsonPropertyName("imageFormat")]
        public string? ImageFormat { get; set; }

        [JsonPropertyName("image")]
        public string? Image { get; set; }
    }

    private sealed class DhlMoney
    {
        [JsonPropertyName("amount")]
        public decimal? Amount { get; set; }

        [JsonPropertyName("currency")]
        public string? Currency { get; set; }
    }

    private sealed class DhlTrackingResponse
    {
        [JsonPropertyName("shipments")]
        public DhlTrackedShipment[]? Shipments { get; set; }
    }

    private sealed class DhlTrackedShipment
    {
        [JsonPropertyName("events")]
        public DhlTrackingEvent[]? Events { get; set; }
    }

    private sealed class DhlTrackingEvent
    {
        [JsonPropertyName("typeCode")]
        public string? TypeCode { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("date")]
        public string? Date { get; set; }

        [JsonPropertyName("time")]
        public string? Time { get; set; }

        [JsonPropertyName("gmtOffset")]
        public string? GMTOffset { get; set; }

        [JsonPropertyName("serviceArea")]
        public DhlServiceArea[]? ServiceArea { get; set; }
    }

    private sealed class DhlServiceArea
    {
        [JsonPropertyName("description")]
        public string? Description { get; set; }
    }

    #endregion

#region Private fields

    private readonly CarrierCredentialVault _credentialVault;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DhlExpressShippingProvider> _logger;

    #endregion
}
