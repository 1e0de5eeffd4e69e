/*
 * Adapts the platform's shipping provider contract to the carrier's parcel and tracking HTTP APIs.
 * Each operation resolves carrier credentials from the vault, builds a fresh named HttpClient with
 * the matching auth headers, sends a JSON request and maps the JSON reply onto the platform's
 * quote, booking, label or tracking records. Quoting and booking look credentials up by tenant and
 * insist on an api-key; label printing, cancellation and tracking take no tenant from the caller.
 * Booking hands back the carrier shipment id as the label reference, so a shipment must be booked
 * before its label can be printed or it can be cancelled. Failed calls throw CarrierQuoteException
 * with the HTTP status and raw reply body, except cancellation, which logs and returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Shipping;

namespace TorroZo.Services.Platform.Biz.Shipping;

/// <summary>
/// Royal Mail shipping integration (TRK-16-002,
/// BR-16-011). Further carriers may follow; the abstraction layer here
/// keeps them a clean swap.
///
/// The provider talks to Royal Mail Pro Shipping v3
/// (`https://api.parcel.royalmail.com/api/v3/`, sandbox under `/sandbox/`)
/// and Tracking v3 (`https://api.royalmail.net/mailpieces/v3/`). Shipping
/// calls authenticate with HTTP Basic `<api-key>:` plus the
/// `Ocp-Apim-Subscription-Key` header; credentials resolve per tenant from
/// the carrier credential vault only (BR-16-011 fail-closed).
/// </summary>
public class RoyalMailShippingProvider : IShippingProvider
{
    /// <summary>
    /// Credential field whose value is used twice by CreateClient, as the Basic auth user name and
    /// as the subscription key header; RequireCredentialsAsync rejects a configuration where it is
    /// blank.
    /// </summary>
    public const string ApiKeyField = "api-key";

    /// <summary>
    /// Tracking v3 authenticates with a separate client-credential pair
    /// (<c>X-IBM-Client-Id</c> / <c>X-IBM-Client-Secret</c> headers) taken
    /// from these credential fields.
    /// </summary>
    public const string TrackingClientIdField = "tracking-client-id";

    /// <summary>
    /// Checked together with the client id in TrackAsync; if either is blank, tracking stops before
    /// any request is sent.
    /// </summary>
    public const string TrackingClientSecretField = "tracking-client-secret";

    /// <summary>
    /// Chosen over the live base whenever the resolved credentials report IsSandbox; every shipping
    /// URL is built by appending a relative path, so the trailing slash is needed.
    /// </summary>
    private const string SandboxBaseUrl = "https://api.parcel.royalmail.com/sandbox/api/v3/";

    private const string LiveBaseUrl = "https://api.parcel.royalmail.com/api/v3/";
    /// <summary>
    /// Tracking has no sandbox variant here: TrackAsync always uses this base, whatever IsSandbox
    /// says.
    /// </summary>
    private const string TrackingBaseUrl = "https://api.royalmail.net/mailpieces/v3/";

    /// <summary>
    /// Names of the factory registrations; each call takes a new client from the factory, so
    /// headers set on DefaultRequestHeaders belong to that one call's client.
    /// </summary>
    private const string ShippingHttpClientName = "RoyalMailShipping";
    private const string TrackingHttpClientName = "RoyalMailTracking";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; null members are dropped
    /// when writing, so null contact or address fields are left out of request bodies instead of
    /// being sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    // Per-tenant carrier credentials (BR-16-011 fail-closed: no resolved
    // configuration ⇒ the provider is unavailable, never a hard-coded
    // sandbox key).
    private readonly CarrierCredentialVault credentialVault;
    private readonly IHttpClientFactory httpClientFactory;
    private readonly ILogger<RoyalMailShippingProvider> logger;

    /// <summary>
    /// Only stores its dependencies and fills SupportedCountries with a fixed list of two-letter
    /// codes; nothing in this class checks a request's destination against that list.
    /// </summary>
    public RoyalMailShippingProvider(
        CarrierCredentialVault credentialVault,
        IHttpClientFactory httpClientFactory,
        ILogger<RoyalMailShippingProvider> logger)
    {
        this.credentialVault = credentialVault;
        this.httpClientFactory = httpClientFactory;
        this.logger = logger;
        this.SupportedCountries = new[]
        {
            "GB", "IE", "FR", "DE", "NL", "BE", "ES", "IT", "PT", "AT", "CH",
            "DK", "SE", "NO", "FI", "PL", "CZ", "US", "CA", "AU", "NZ", "IN",
            "HK", "SG", "JP"
        };
    }

    /// <summary>
    /// Used as the carrier key when asking the vault for credentials, and stamped on every
    /// exception, quote and tracking event this class produces.
    /// </summary>
    public string CarrierCode => "royalmail";

    /// <summary>
    /// Royal Mail is poll-only (Tracking API v3 `/events` polling); push
    /// webhooks are not supported.
    /// </summary>
    public bool SupportsWebhooks => false;

    public IReadOnlyList<string> SupportedCountries { get; }

    /// <summary>
    /// Validates the request, resolves the tenant's credentials, posts parcel sizes to the quotes
    /// endpoint and turns each returned quote into a live RateQuote. Validation comes first, so bad
    /// input fails with ArgumentException before the vault or network is touched.
    /// </summary>
    public async Task<RateQuote[]> QuoteRatesAsync(ShipmentQuoteRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateQuoteRequest(request);

        var credentials = await this.RequireCredentialsAsync(request.TenantId, ct).ConfigureAwait(false);
        var client = this.CreateClient(credentials);

        // Converts to the carrier's integer units and rounds up so a parcel is never
        // under-declared: 1.2345 kg is 1234.5 g and becomes 1235 g, and 12.34 cm is 123.4 mm and
        // becomes 124 mm.
        var parcels = request.Parcels.Select(p => new
        {
            weightInGrams = (int)Math.Ceiling(p.WeightKg * 1000m),
            lengthInMillimeters = (int)Math.Ceiling(p.LengthCm * 10m),
            widthInMillimeters = (int)Math.Ceiling(p.WidthCm * 10m),
            heightInMillimeters = (int)Math.Ceiling(p.HeightCm * 10m)
        }).ToArray();

        // Only destination country, postcode and parcels are sent; the request's currency is not
        // sent and is instead copied onto every returned quote.
        var body = new { destinationCountry = request.DestinationCountry, destinationPostcode = request.DestinationPostalCode, parcels };
        var baseUrl = credentials.IsSandbox ? SandboxBaseUrl : LiveBaseUrl;

        // The response is disposed when the method exits; the quote path is appended to whichever
        // base URL was chosen above.
        using var response = await client.PostAsJsonAsync(baseUrl + "shipments/gb/quotes", body, JsonOptions, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The raw rejection body is read before throwing so that it travels inside the
            // exception; the log line itself carries only the status and the tenant.
            var rejectionBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            this.logger.LogWarning(
                "Royal Mail quote failed with {Status} for tenant {Tenant}",
                (int)response.StatusCode,
                request.TenantId);
            throw new CarrierQuoteException(
                this.CarrierCode,
                (int)response.StatusCode,
                "Royal Mail quote request failed; check carrier credentials and shipment specification.",
                rejectionBody);
        }

        // A JSON null body deserialises to null and becomes an exception with status 200, which
        // marks a successful HTTP call whose content is unusable.
        var payload = await response.Content.ReadFromJsonAsync<RmQuoteResponse>(JsonOptions, ct).ConfigureAwait(false)
            ?? throw new CarrierQuoteException(this.CarrierCode, 200, "Royal Mail returned an empty quote response.");

        // A missing quotes array gives an empty result rather than an error; null service fields
        // become empty strings and a null price becomes 0, so a caller can receive a zero-priced
        // quote. Delivery days are derived from the free-text estimate.
        return (payload.Quotes ?? Array.Empty<RmQuote>())
            .Select(q => new RateQuote(
                this.CarrierCode,
                q.ServiceCode ?? string.Empty,
                q.ServiceName ?? string.Empty,
                q.Price ?? 0m,
                request.Currency,
                q.EstimatedDelivery,
                EstimatedDeliveryDaysFrom(q.EstimatedDelivery),
                null,
                null,
                null,
                RateSource.Live))
            .ToArray();
    }

    /// <summary>
    /// Royal Mail Pro Shipping v3 booking (BR-16-003): <c>POST /shipments</c>
    /// carrying the order/customer references, the locked service code, the
    /// recipient contact and address, and one row per parcel (grams and
    /// millimetres, rounded up). Success is a body carrying
    /// <c>shipmentId</c> + <c>trackingNumber</c>; the label is retrieved
    /// through the separate PrintLabel round-trip.
    /// </summary>
    public async Task<BookingResult> BookShipmentAsync(BookingRequest request, CancellationToken ct)
    {
        // Both guards run before credential resolution, so invalid input never reaches the vault
        // or the network.
        ArgumentNullException.ThrowIfNull(request);
        ValidateBookingRequest(request);

        var credentials = await this.RequireCredentialsAsync(request.TenantId, ct).ConfigureAwait(false);
        var client = this.CreateClient(credentials);

        // Parcels are numbered from 1 in request order and use the same round-up to grams and
        // millimetres as quoting; the declared value is passed through unchanged.
        var parcels = request.Parcels.Select((p, i) => new
        {
            parcelNumber = i + 1,
            weight = (int)Math.Ceiling(p.WeightKg * 1000m),
            length = (int)Math.Ceiling(p.LengthCm * 10m),
            width = (int)Math.Ceiling(p.WidthCm * 10m),
            height = (int)Math.Ceiling(p.HeightCm * 10m),
            itemValue = p.DeclaredValue
        }).ToArray();

        // Serialised with JsonOptions, so a null Company, Phone, Email, Line2 or Region is omitted
        // from the JSON. When Reference is null, the shipment id fills both the order and the
        // customer reference.
        var body = new
        {
            reference = new
            {
                orderReference = request.Reference ?? request.ShipmentId,
                customerReference = request.ShipmentId
            },
            serviceCode = request.ServiceCode,
            recipient = new
            {
                contact = new
                {
                    name = request.Destination.Name,
                    companyName = request.Destination.Company,
                    phoneNumber = request.Destination.Phone,
                    emailAddress = request.Destination.Email
                },
                address = new
                {
                    addressLine1 = request.Destination.Line1,
                    addressLine2 = request.Destination.Line2,
                    locality = request.Destination.City,
                    stateOrProvince = request.Destination.Region,
                    postcode = request.Destination.PostalCode,
                    countryCode = request.Destination.CountryCode
                }
            },
            parcels
        };

        var baseUrl = credentials.IsSandbox ? SandboxBaseUrl : LiveBaseUrl;
        // Bookings go to the shipments collection under the same sandbox or live base as quotes.
        using var response = await client.PostAsJsonAsync(baseUrl + "shipments", body, JsonOptions, ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var rejectionBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            this.logger.LogWarning(
                "Royal Mail booking failed with {Status} for tenant {Tenant}",
                (int)response.StatusCode,
                request.TenantId);
            // Booking failures reuse CarrierQuoteException with the HTTP status and raw body, just
            // as quoting does.
            throw new CarrierQuoteException(
                this.CarrierCode,
                (int)response.StatusCode,
                "Royal Mail booking failed; check carrier credentials and shipment specification.",
                rejectionBody);
        }

        var payload = await response.Content.ReadFromJsonAsync<RmBookingResponse>(JsonOptions, ct).ConfigureAwait(false)
            ?? throw new CarrierQuoteException(this.CarrierCode, 200, "Royal Mail returned an empty booking response.");

        // A 2xx reply is not enough on its own: without both a shipment id and a tracking number
        // there is nothing to print or track, so the reply is treated as a failure. A missing cost
        // reads as 0 and a missing currency as GBP.
        if (string.IsNullOrWhiteSpace(payload.ShipmentId) || string.IsNullOrWhiteSpace(payload.TrackingNumber))
        {
            throw new CarrierQuoteException(
                this.CarrierCode,
                200,
                "Royal Mail booking response carried no shipment id/tracking number.");
        }

        // No label bytes are returned at booking; the carrier shipment id is
        // stored as the label reference the separate PrintLabel round-trip
        // consumes.
        return new BookingResult(
            payload.ShipmentId,
            payload.TrackingNumber,
            payload.ShipmentCost ?? 0m,
            payload.CostCurrency ?? "GBP",
            payload.ShipmentId,
            null,
            request.LabelFormat);
    }

    /// <summary>
    /// Royal Mail Pro Shipping v3 label retrieval:
    /// <c>PUT /shipments/{shipmentId}/printLabel</c> with body
    /// <c>{"documentFormat":"PDF"|"ZPL"}</c> — ZPL for thermal printers,
    /// PDF otherwise. The response carries the Base64 <c>label</c>.
    /// </summary>
    public async Task<LabelContent> PrintLabelAsync(string carrierLabelId, LabelFormat format, CancellationToken ct)
    {
        // A blank label id is rejected before any lookup or request.
        if (string.IsNullOrWhiteSpace(carrierLabelId))
        {
            throw new ArgumentException("Carrier label id is required", nameof(carrierLabelId));
        }

        // Credentials are looked up by carrier code with no tenant from the caller; a null result
        // stops the call with status 0, which marks a configuration failure rather than an HTTP
        // one.
        var credentials = await this.credentialVault
            .ResolveAsync(string.Empty, this.CarrierCode)
            .ConfigureAwait(false);
        if (credentials is null)
        {
            throw new CarrierQuoteException(
                this.CarrierCode,
                0,
                "No active Royal Mail carrier configuration resolved for label reprint (BR-16-011 fail-closed).");
        }

        var client = this.CreateClient(credentials);
        var baseUrl = credentials.IsSandbox ? SandboxBaseUrl : LiveBaseUrl;
        // Only ZebraZpl requests ZPL; every other LabelFormat value requests PDF, and the content
        // type returned at the end follows the same rule.
        var body = new { documentFormat = format == LabelFormat.ZebraZpl ? "ZPL" : "PDF" };

        // The label id is escaped as a single path segment, so characters such as slashes cannot
        // change the route.
        using var response = await client.PutAsJsonAsync(
            baseUrl + "shipments/" + Uri.EscapeDataString(carrierLabelId) + "/printLabel",
            body,
            JsonOptions,
            ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            var rejectionBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new CarrierQuoteException(
                this.CarrierCode,
                (int)response.StatusCode,
                "Royal Mail label retrieval failed; the label reference may be expired.",
                rejectionBody);
        }

        var payload = await response.Content.ReadFromJsonAsync<RmLabelResponse>(JsonOptions, ct).ConfigureAwait(false);
        if (payload is null)
        {
            throw new CarrierQuoteException(this.CarrierCode, 200, "Royal Mail returned an empty label response.");
        }
        // Empty or whitespace labels are rejected before decoding; content that is not valid
        // Base64 makes Convert.FromBase64String throw FormatException, which is not wrapped.
        if (string.IsNullOrWhiteSpace(payload.Label))
        {
            throw new CarrierQuoteException(this.CarrierCode, 200, "Royal Mail label response carried no label content.");
        }

        // The returned LabelContent echoes the requested format rather than anything the reply
        // says about its format.
        var content = Convert.FromBase64String(payload.Label);
        return new LabelContent(
            content,
            format,
            format == LabelFormat.ZebraZpl ? "application/zpl" : "application/pdf");
    }

    /// <summary>
    /// Royal Mail Pro Shipping v3 void: <c>PUT /shipments/cancel</c> with
    /// body <c>{data:[{shipmentId}]}</c>. A refused cancellation returns
    /// false and is logged.
    /// </summary>
    public async Task<bool> CancelShipmentAsync(string carrierShipmentId, CancellationToken ct)
    {
        // A blank shipment id is rejected before any lookup or request.
        if (string.IsNullOrWhiteSpace(carrierShipmentId))
        {
            throw new ArgumentException("Carrier shipment id is required", nameof(carrierShipmentId));
        }

        // Credentials come from the same tenant-less lookup as label printing, and a null result
        // throws instead of returning false.
        var credentials = await this.credentialVault
            .ResolveAsync(string.Empty, this.CarrierCode)
            .ConfigureAwait(false);
        if (credentials is null)
        {
            throw new CarrierQuoteException(
                this.CarrierCode,
                0,
                "No active Royal Mail carrier configuration resolved for void (BR-16-011 fail-closed).");
        }

        var client = this.CreateClient(credentials);
        var baseUrl = credentials.IsSandbox ? SandboxBaseUrl : LiveBaseUrl;
        // The cancel endpoint takes a list, so this sends a data array holding a single shipment
        // id.
        var body = new { data = new[] { new { shipmentId = carrierShipmentId } } };

        using var response = await client.PutAsJsonAsync(baseUrl + "shipments/cancel", body, JsonOptions, ct).ConfigureAwait(false);

        if (response.IsSuccessStatusCode)
        {
            var payload = await response.Content.ReadFromJsonAsync<RmCancelResponse>(JsonOptions, ct).ConfigureAwait(false);
            // A success status with no body, or with no cancelledShipments list, counts as
            // cancelled. When the list is present, the call succeeds only if the list names this
            // id, compared case-insensitively, so a 2xx reply that lists only other shipments
            // returns false.
            return payload?.CancelledShipments is null
                || payload.CancelledShipments.Any(s => string.Equals(s.ShipmentId, carrierShipmentId, StringComparison.OrdinalIgnoreCase));
        }

        // A refusal is logged with its status and shipment id and reported as false rather than
        // thrown; the refusal body is not read.
        this.logger.LogWarning(
            "Royal Mail void refused with {Status} for {Shipment}",
            (int)response.StatusCode,
            carrierShipmentId);
        return false;
    }

    /// <summary>
    /// Royal Mail Tracking v3 `/events` poll:
    /// <c>GET /mailpieces/v3/{id}/events</c> — each
    /// <c>mailPieces.events[]</c> row (<c>eventCode</c>, <c>eventName</c>,
    /// <c>eventDateTime</c>, <c>locationName</c>) becomes a
    /// <see cref="TrackingEvent"/>, and <c>mailPieces.summary</c> adds the
    /// most-recent status row when the events do not already carry it.
    /// Auth: <c>X-IBM-Client-Id</c> / <c>X-IBM-Client-Secret</c>.
    /// </summary>
    public async Task<TrackingEvent[]> TrackAsync(string trackingNumber, CancellationToken ct)
    {
        // A blank tracking number is rejected before any lookup or request.
        if (string.IsNullOrWhiteSpace(trackingNumber))
        {
            throw new ArgumentException("Tracking number is required", nameof(trackingNumber));
        }

        var credentials = await this.credentialVault
            .ResolveAsync(string.Empty, this.CarrierCode)
            .ConfigureAwait(false);
        if (credentials is null)
        {
            throw new CarrierQuoteException(
                this.CarrierCode,
                0,
                "No active Royal Mail carrier configuration resolved for tracking (BR-16-011 fail-closed).");
        }
        // Tracking uses its own client id and secret instead of the api-key, so a configuration
        // that holds only an api-key fails here with status 0.
        if (string.IsNullOrWhiteSpace(credentials.Get(TrackingClientIdField))
            || string.IsNullOrWhiteSpace(credentials.Get(TrackingClientSecretField)))
        {
            throw new CarrierQuoteException(
                this.CarrierCode,
                0,
                "Royal Mail carrier configuration is missing the required tracking-client-id/tracking-client-secret credential fields (Tracking API v3).");
        }

        var client = this.CreateTrackingClient(credentials);
        // The tracking number is escaped as a single path segment under the fixed tracking base.
        using var response = await client.GetAsync(TrackingBaseUrl + Uri.EscapeDataString(trackingNumber) + "/events", ct)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var rejectionBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new CarrierQuoteException(
                this.CarrierCode,
                (int)response.StatusCode,
                "Royal Mail tracking request failed; check the tracking subscription credentials.",
                rejectionBody);
        }

        // A null body and a body without mailPieces each throw with status 200, so a usable reply
        // always has a piece to read.
        var payload = await response.Content.ReadFromJsonAsync<RmTrackingResponse>(JsonOptions, ct).ConfigureAwait(false)
            ?? throw new CarrierQuoteException(this.CarrierCode, 200, "Royal Mail returned an empty tracking response.");
        var piece = payload.MailPieces
            ?? throw new CarrierQuoteException(this.CarrierCode, 200, "Royal Mail tracking response carried no mail piece.");

        var events = new List<TrackingEvent>();

        // Each mailPieces.events[] row with a code and a timestamp becomes
        // one tracking event; mailPieces.summary supplies the overall status
        // category used as the fallback mapping.
        if (piece.Events is not null)
        {
            foreach (var e in piece.Events)
            {
                // Rows without a code or a timestamp are skipped instead of failing the whole
                // poll.
                if (string.IsNullOrWhiteSpace(e.EventCode) || e.EventDateTime is null)
                {
                    continue;
                }

                // Each kept row goes through MapStatus with the summary's statusCategory as the
                // fallback, so every unknown code in one reply takes the same category. The name
                // falls back to the code, and the time is converted to UTC.
                events.Add(new TrackingEvent(
                    trackingNumber,
                    this.CarrierCode,
                    MapStatus(e.EventCode, piece.Summary?.StatusCategory),
                    e.LocationName,
                    e.EventName ?? e.EventCode,
                    e.EventDateTime.Value.UtcDateTime));
            }
        }

        // Summary synthesis: the summary's last event is appended unless an
        // event with the same status and timestamp (within a second) is
        // already present.
        if (piece.Summary?.LastEventDateTime is not null
            && !events.Any(e => e.Status == MapStatus(piece.Summary.LastEventCode, piece.Summary.StatusCategory)
                && Math.Abs((e.OccurredAt - piece.Summary.LastEventDateTime.Value.UtcDateTime).TotalSeconds) < 1))
        {
            // Worked example: a summary last event at 10:00:00.4 UTC mapping to Delivered is
            // skipped if a Delivered event at 10:00:00.0 exists (0.4 s apart), but added if the
            // nearest Delivered event is 1.2 s away. The name falls back to the code and then to
            // "Unknown". This row is always appended last and the list is not re-sorted by time.
            events.Add(new TrackingEvent(
                trackingNumber,
                this.CarrierCode,
                MapStatus(piece.Summary.LastEventCode, piece.Summary.StatusCategory),
                piece.Summary.LastEventLocationName,
                piece.Summary.LastEventName ?? piece.Summary.LastEventCode ?? "Unknown",
                piece.Summary.LastEventDateTime.Value.UtcDateTime));
        }

        // Events come back in reply order, followed by any added summary row; an empty array means
        // no usable rows and no summary timestamp.
        return events.ToArray();
    }

    /// <summary>
    /// Native Royal Mail status assessment: known event codes map directly
    /// (<c>EVKOP</c>/<c>EVKSP</c>/<c>EVKSF</c> delivered;
    /// <c>EVKNA</c>/<c>EVNDA</c>/<c>EVKNR</c> exception; the remaining known
    /// codes in transit); any other code falls back to the summary's
    /// <c>statusCategory</c>.
    /// </summary>
    public static ShipmentStatus MapStatus(string? eventCode, string? statusCategory)
    {
        // Codes are trimmed and upper-cased first, so " evkop " maps exactly like EVKOP; a null
        // code gives a null switch value and goes straight to the category fallback.
        var code = eventCode?.Trim().ToUpperInvariant();
        switch (code)
        {
            case "EVKOP":
            case "EVKSP":
            case "EVKSF":
                return ShipmentStatus.Delivered;
            case "EVKNA":
            case "EVNDA":
            case "EVKNR":
                return ShipmentStatus.Exception;
            case "EVGPD":
            case "EVKPD":
                return ShipmentStatus.InTransit;
            // Intermediate ladder codes: the shipment is still in transit.
            case "EVORI":
            case "EVODO":
            case "EVOAC":
            case "EVDAV":
                return ShipmentStatus.InTransit;
        }

        // Category matching is exact after trimming and is case-sensitive: "Delivered" maps to
        // Delivered but "delivered" falls to the default. The default, which also covers a null
        // category, is InTransit. Cancelled and Returned both map to Cancelled.
        return statusCategory?.Trim() switch
        {
            "Delivered" => ShipmentStatus.Delivered,
            "InTransit" or "In Transit" or "Transit" => ShipmentStatus.InTransit,
            "Collected" or "Accepted" => ShipmentStatus.InTransit,
            "Cancelled" or "Returned" => ShipmentStatus.Cancelled,
            "Exception" or "Failed" => ShipmentStatus.Exception,
            _ => ShipmentStatus.InTransit
        };
    }

    /// <summary>
    /// Return-label booking is a later follow-up; the operation stays
    /// unsupported until then.
    /// </summary>
    public Task<BookingResult> CreateReturnAsync(ReturnBookingRequest request, CancellationToken ct)
        => throw new NotSupportedException(
            "Royal Mail return labels are Phase 2 (not part of the Phase-1 track surface); tracked as remaining work on issue #105 scope 1.");

    /// <summary>
    /// Manifesting is a later follow-up; the operation stays unsupported
    /// until then.
    /// </summary>
    public Task<ManifestResult> ManifestAsync(IEnumerable<string> carrierShipmentIds, CancellationToken ct)
        => throw new NotSupportedException(
            "Royal Mail manifesting is Phase 2 (Pro Shipping v3 POST /manifests); tracked as remaining work on issue #105 scope 1.");

    /// <summary>
    /// Each call gets a new client from the factory with auth set on its default headers, so
    /// credentials never carry over between tenants through a shared client.
    /// </summary>
    private HttpClient CreateClient(CarrierCredentials credentials)
    {
        var client = this.httpClientFactory.CreateClient(ShippingHttpClientName);

        // Basic auth is `<api-key>:` base64 with an EMPTY password; the
        // Ocp-Apim-Subscription-Key header rides alongside.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials.Get(ApiKeyField) + ":")));
        // The header is added to a newly created client, so it is set exactly once for each call.
        client.DefaultRequestHeaders.Add("Ocp-Apim-Subscription-Key", credentials.Get(ApiKeyField));
        return client;
    }

    /// <summary>
    /// Tracking v3 client: the <c>X-IBM-Client-Id</c> /
    /// <c>X-IBM-Client-Secret</c> header pair.
    /// </summary>
    private HttpClient CreateTrackingClient(CarrierCredentials credentials)
    {
        var client = this.httpClientFactory.CreateClient(TrackingHttpClientName);
        // Missing values become empty strings here, although TrackAsync has already rejected blank
        // ones before calling this.
        client.DefaultRequestHeaders.Add("X-IBM-Client-Id", credentials.Get(TrackingClientIdField) ?? string.Empty);
        client.DefaultRequestHeaders.Add("X-IBM-Client-Secret", credentials.Get(TrackingClientSecretField) ?? string.Empty);
        return client;
    }

    /// <summary>
    /// BR-16-011 fail-closed credential resolution: per-tenant configuration
    /// only — there is no sandbox key fallback, so an unconfigured tenant
    /// cannot quote or book.
    /// </summary>
    private async Task<CarrierCredentials> RequireCredentialsAsync(
        string tenantId,
        CancellationToken ct)
    {
        // Two checks run in order, a null configuration and then a blank api-key, and each throws
        // with status 0 so no request is built from incomplete credentials.
        var credentials = await this.credentialVault
            .ResolveAsync(tenantId, this.CarrierCode)
            .ConfigureAwait(false);
        if (credentials is null)
        {
            throw new CarrierQuoteException(
                this.CarrierCode,
                0,
                "No active Royal Mail carrier configuration resolved for the tenant (BR-16-011 fail-closed).");
        }

        if (string.IsNullOrWhiteSpace(credentials.Get(ApiKeyField)))
        {
            throw new CarrierQuoteException(
                this.CarrierCode,
                0,
                "Royal Mail carrier configuration is missing the required api-key credential field.");
        }

        return credentials;
    }

    /// <summary>
    /// Rejects a null or empty parcel list and any parcel weighing zero or less; dimensions are not
    /// checked, so a zero length converts to 0 mm.
    /// </summary>
    private static void ValidateQuoteRequest(ShipmentQuoteRequest request)
    {
        if (request.Parcels is null || request.Parcels.Count == 0)
        {
            throw new ArgumentException("At least one parcel is required for a Royal Mail quote (BR-16-022)", nameof(request));
        }

        if (request.Parcels.Any(p => p.WeightKg <= 0m))
        {
            throw new ArgumentException("Parcel weight must be positive", nameof(request));
        }
    }

    /// <summary>
    /// Reads each run of digits in the free-text estimate as one number, so "10" is ten.
    /// With two or more numbers the second is returned: "2-3 days" yields 2 and 3 and returns 3. A
    /// single number, as in "1 day", returns 1. No digits, as in "Next day", or a blank estimate
    /// returns 0.
    /// </summary>
    private static int EstimatedDeliveryDaysFrom(string? estimate)
    {
        if (string.IsNullOrWhiteSpace(estimate))
        {
            return 0;
        }

        var digits = new string(estimate.Select(c => char.IsDigit(c) ? c : ' ').ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (digits.Length > 1 && int.TryParse(digits[1], out var days))
        {
            return days;
        }

        return int.TryParse(digits.FirstOrDefault(), out var firstDigit) ? firstDigit : 0;
    }

    /// <summary>
    /// Booking pre-send guards: at least one parcel, a non-empty locked
    /// service code (FR-RATE-05), and a destination with its country.
    /// </summary>
    private static void ValidateBookingRequest(BookingRequest request)
    {
        if (request.Parcels is null || request.Parcels.Count == 0)
        {
            throw new ArgumentException("At least one parcel is required for a Royal Mail booking (BR-16-022)", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.ServiceCode))
        {
            throw new ArgumentException("A locked service code is required for booking (FR-RATE-05)", nameof(request));
        }

        // Of the destination, only the country is required; the postcode and address lines are
        // sent as given, or left out when null.
        if (request.Destination == null || string.IsNullOrWhiteSpace(request.Destination.CountryCode))
        {
            throw new ArgumentException("Destination address with country is required for booking", nameof(request));
        }
    }

    /// <summary>
    /// Booking response shape; label content is retrieved through the
    /// separate PrintLabel round-trip, the carrier shipment id being the
    /// label reference.
    /// </summary>
    private sealed class RmBookingResponse
    {
        [JsonPropertyName("shipmentId")]
        public string? ShipmentId { get; set; }

        [JsonPropertyName("trackingNumber")]
        public string? TrackingNumber { get; set; }

        /// <summary>
        /// Optional in the reply; BookShipmentAsync reads a missing cost as 0 and a missing
        /// currency as GBP.
        /// </summary>
        [JsonPropertyName("shipmentCost")]
        public decimal? ShipmentCost { get; set; }

        [JsonPropertyName("costCurrency")]
        public string? CostCurrency { get; set; }
    }

    /// <summary>printLabel response shape (Base64 <c>label</c>).</summary>
    private sealed class RmLabelResponse
    {
        [JsonPropertyName("label")]
        public string? Label { get; set; }

        [JsonPropertyName("labelFormat")]
        public string? LabelFormat { get; set; }
    }

    /// <summary>Cancel response shape (<c>cancelledShipments[]</c> of shipmentIds).</summary>
    private sealed class RmCancelResponse
    {
        [JsonPropertyName("cancelledShipments")]
        public RmCancelledShipment[]? CancelledShipments { get; set; }
    }

    /// <summary>
    /// ShipmentId defaults to an empty string, so a row without one never matches the non-blank id
    /// that CancelShipmentAsync compares against.
    /// </summary>
    private sealed class RmCancelledShipment
    {
        [JsonPropertyName("shipmentId")]
        public string ShipmentId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Top-level quote reply; a null quotes array is treated as no quotes.
    /// </summary>
    private sealed class RmQuoteResponse
    {
        [JsonPropertyName("quotes")]
        public RmQuote[]? Quotes { get; set; }
    }

    /// <summary>
    /// One offered service; every field is optional, and QuoteRatesAsync substitutes empty strings,
    /// a 0 price or a 0-day estimate.
    /// </summary>
    private sealed class RmQuote
    {
        [JsonPropertyName("serviceCode")]
        public string? ServiceCode { get; set; }

        [JsonPropertyName("serviceName")]
        public string? ServiceName { get; set; }

        [JsonPropertyName("price")]
        public decimal? Price { get; set; }

        [JsonPropertyName("estimatedDelivery")]
        public string? EstimatedDelivery { get; set; }
    }

    /// <summary>
    /// Top-level tracking reply holding a single mail piece; TrackAsync throws if the piece is
    /// missing.
    /// </summary>
    private sealed class RmTrackingResponse
    {
        [JsonPropertyName("mailPieces")]
        public RmMailPiece? MailPieces { get; set; }
    }

    /// <summary>
    /// One Tracking v3 mail piece: the combined events-and-summary source
    /// under <c>/events</c>.
    /// </summary>
    private sealed class RmMailPiece
    {
        [JsonPropertyName("summary")]
        public RmTrackingSummary? Summary { get; set; }

        [JsonPropertyName("events")]
        public RmTrackingEvent[]? Events { get; set; }
    }

    /// <summary>
    /// Tracking events overall summary: the most-recent
    /// <c>statusCategory</c>/<c>lastEventCode</c>/<c>lastEventName</c>/
    /// <c>lastEventDateTime</c>/<c>lastEventLocationName</c> tuple.
    /// </summary>
    private sealed class RmTrackingSummary
    {
        /// <summary>
        /// Free-text category that MapStatus consults only when an event code is not one it knows,
        /// matched case-sensitively.
        /// </summary>
        [JsonPropertyName("statusCategory")]
        public string? StatusCategory { get; set; }

        [JsonPropertyName("lastEventCode")]
        public string? LastEventCode { get; set; }

        [JsonPropertyName("lastEventName")]
        public string? LastEventName { get; set; }

        /// <summary>
        /// Parsed as DateTimeOffset so the offset is kept, and TrackAsync converts it to UTC before
        /// comparing it with event times.
        /// </summary>
        [JsonPropertyName("lastEventDateTime")]
        public DateTimeOffset? LastEventDateTime { get; set; }

        [JsonPropertyName("lastEventLocationName")]
        public string? LastEventLocationName { get; set; }
    }

    /// <summary>
    /// One row of the tracking events response
    /// (<c>eventCode</c>/<c>eventName</c>/<c>eventDateTime</c>/<c>locationName</c>).
    /// </summary>
    private sealed class RmTrackingEvent
    {
        [JsonPropertyName("eventCode")]
        public string? EventCode { get; set; }

        [JsonPropertyName("eventName")]
        public string? EventName { get; set; }

        /// <summary>
        /// A null value makes TrackAsync skip the row; otherwise it is converted to UTC for the
        /// event time.
        /// </summary>
        [JsonPropertyName("eventDateTime")]
        public DateTimeOffset? EventDateTime { get; set; }

        [JsonPropertyName("locationName")]
        public string? LocationName { get; set; }
    }
}
