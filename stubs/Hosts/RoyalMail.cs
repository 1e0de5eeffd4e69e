// Stand-in for Royal Mail: Pro Shipping v3 (quotes, shipments, labels and cancellation, under
// /api/v3/ and /sandbox/api/v3/) and Tracking v3 (/mailpieces/v3/). Shipping calls must carry Basic
// "<api-key>:" and the same key in Ocp-Apim-Subscription-Key; tracking calls an X-IBM client id and
// secret. Prices are computed from each parcel's weight (per started kilogram) and size (a surcharge
// beyond 450 x 350 x 160 mm) and the destination; bookings are kept, and each tracking call moves a
// booked item one event further until it is delivered. An item can be cancelled until it is received.
using System.Collections.Concurrent;
using System.Text;

namespace StubHosts;

public static class RoyalMail
{
    private static readonly ConcurrentDictionary<string, Booking> Bookings = new();

    /// <summary>The services: domestic (GB) or international, base price, price per started kg, delivery estimate.</summary>
    private static readonly (string Code, string Name, bool Domestic, decimal Base, decimal PerKg, string Estimate)[] Services =
    [
        ("TPN24", "Royal Mail Tracked 24", true, 3.95m, 0.85m, "1 day"),
        ("TPS48", "Royal Mail Tracked 48", true, 3.25m, 0.65m, "2-3 days"),
        ("MTI", "International Tracked", false, 10.50m, 4.20m, "3-5 days"),
        ("MPR", "International Standard", false, 7.80m, 3.10m, "5-7 days")
    ];

    /// <summary>The events of an item, in order; the last one delivers it.</summary>
    private static readonly (string Code, string Name, string? Location)[] Route =
    [
        ("EVDAV", "Item received", "Origin Mail Centre"),
        ("EVGPD", "Item processed", "National Distribution Centre"),
        ("EVOAC", "Out for delivery", null),
        ("EVKSP", "Delivered", null)
    ];

    public sealed record Parcel(
        int Weight, int Length, int Width, int Height,
        int WeightInGrams, int LengthInMillimeters, int WidthInMillimeters, int HeightInMillimeters);

    public sealed record QuoteBody(string? DestinationCountry, Parcel[]? Parcels);

    public sealed record Address(string? Locality, string? Postcode, string? CountryCode);

    public sealed record Recipient(Contact? Contact, Address? Address);

    public sealed record Contact(string? Name, string? CompanyName);

    public sealed record ShipmentBody(string? ServiceCode, Recipient? Recipient, Parcel[]? Parcels);

    public sealed record LabelBody(string? DocumentFormat);

    public sealed record CancelItem(string? ShipmentId);

    public sealed record CancelBody(CancelItem[]? Data);

    private sealed class Booking
    {
        public required string ShipmentId { get; init; }
        public required string TrackingNumber { get; init; }
        public required string ServiceName { get; init; }
        public required string Recipient { get; init; }
        public required string Locality { get; init; }
        public int Grams { get; init; }
        public bool Cancelled { get; set; }
        public List<DateTime> Events { get; } = [];

        public byte[] Label(string? format) => ShippingLabel.Render(format, "ROYAL MAIL", ServiceName,
            TrackingNumber, $"TO: {Recipient}", Locality, $"{Grams} G");
    }

    public static void MapRoyalMail(this WebApplication app)
    {
        foreach (var prefix in new[] { "/api/v3", "/sandbox/api/v3" })
            MapShipping(app.MapGroup(prefix));

        app.MapGet("/mailpieces/v3/{trackingNumber}/events", (HttpRequest request, string trackingNumber) =>
        {
            if (string.IsNullOrEmpty(request.Headers["X-IBM-Client-Id"]) || string.IsNullOrEmpty(request.Headers["X-IBM-Client-Secret"]))
                return Error(401, "Missing tracking client credentials");
            var booking = Bookings.Values.FirstOrDefault(b => b.TrackingNumber == trackingNumber);
            if (booking == null)
                return Error(404, $"No mail piece found for {trackingNumber}");
            lock (booking)
            {
                // Each event is stamped with the time of the tracking call that added it, cut to
                // whole seconds, rather than the time a real scan happened.
                if (!booking.Cancelled && booking.Events.Count < Route.Length)
                    booking.Events.Add(DateTime.UnixEpoch.AddSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                var events = booking.Events.Select((at, i) => new
                {
                    eventCode = Route[i].Code,
                    eventName = Route[i].Name,
                    eventDateTime = new DateTimeOffset(at),
                    locationName = Route[i].Location ?? booking.Locality
                }).ToList();
                var last = events.LastOrDefault();
                var summary = last == null ? null : new
                {
                    statusCategory = events.Count == Route.Length ? "Delivered" : "InTransit",
                    lastEventCode = last.eventCode,
                    lastEventName = last.eventName,
                    lastEventDateTime = last.eventDateTime,
                    lastEventLocationName = last.locationName
                };
                return Results.Json(new { mailPieces = new { mailPieceId = trackingNumber, summary, events } });
            }
        });
    }

    private static void MapShipping(RouteGroupBuilder api)
    {
        api.AddEndpointFilter(async (context, next) =>
            ShippingAuthorized(context.HttpContext.Request) ? await next(context) : Error(401, "Invalid or missing API key"));

        api.MapPost("/shipments/gb/quotes", (QuoteBody body) =>
        {
            if (string.IsNullOrEmpty(body.DestinationCountry) || body.Parcels is not { Length: > 0 } parcels || parcels.Any(p => p.WeightInGrams <= 0))
                return Error(400, "destinationCountry and parcels with a positive weight are required");
            return Results.Json(new
            {
                quotes = Offered(body.DestinationCountry).Select(s => new
                {
                    serviceCode = s.Code,
                    serviceName = s.Name,
                    price = parcels.Sum(p => Price(s, p.WeightInGrams, p.LengthInMillimeters, p.WidthInMillimeters, p.HeightInMillimeters)),
                    estimatedDelivery = s.Estimate
                })
            });
        });

        api.MapPost("/shipments", (ShipmentBody body) =>
        {
            var country = body.Recipient?.Address?.CountryCode;
            var service = Offered(country).FirstOrDefault(s => s.Code == body.ServiceCode);
            if (string.IsNullOrEmpty(country) || body.Parcels is not { Length: > 0 } parcels || parcels.Any(p => p.Weight <= 0))
                return Error(400, "recipient.address.countryCode and parcels with a positive weight are required");
            if (service.Code == null)
                return Error(400, $"Service {body.ServiceCode} is not available to {country}");
            var booking = new Booking
            {
                ShipmentId = Guid.NewGuid().ToString("N"),
                TrackingNumber = $"RM{Random.Shared.Next(100_000_000, 1_000_000_000)}GB",
                ServiceName = service.Name,
                Recipient = body.Recipient?.Contact?.Name ?? body.Recipient?.Contact?.CompanyName ?? "",
                Locality = $"{body.Recipient?.Address?.Locality} {body.Recipient?.Address?.Postcode} {country}".Trim(),
                Grams = parcels.Sum(p => p.Weight)
            };
            Bookings[booking.ShipmentId] = booking;
            return Results.Json(new
            {
                shipmentId = booking.ShipmentId,
                trackingNumber = booking.TrackingNumber,
                shipmentCost = parcels.Sum(p => Price(service, p.Weight, p.Length, p.Width, p.Height)),
                costCurrency = "GBP"
            });
        });

        api.MapPut("/shipments/{id}/printLabel", (string id, LabelBody body) =>
            Bookings.TryGetValue(id, out var booking) && !booking.Cancelled
                ? Results.Json(new { label = Convert.ToBase64String(booking.Label(body.DocumentFormat)), labelFormat = body.DocumentFormat ?? "PDF" })
                : Error(404, $"No printable shipment {id}"));

        api.MapPut("/shipments/cancel", (CancelBody body) =>
        {
            var cancelled = new List<object>();
            foreach (var id in (body.Data ?? []).Select(d => d.ShipmentId ?? ""))
            {
                if (!Bookings.TryGetValue(id, out var booking))
                    continue;
                lock (booking)
                {
                    if (booking.Cancelled || booking.Events.Count > 0)
                        continue;
                    booking.Cancelled = true;
                }
                cancelled.Add(new { shipmentId = id });
            }
            return Results.Json(new { cancelledShipments = cancelled });
        });
    }

    private static IEnumerable<(string Code, string Name, bool Domestic, decimal Base, decimal PerKg, string Estimate)> Offered(string? country)
        => Services.Where(s => s.Domestic == (country == "GB"));

    private static decimal Price((string Code, string Name, bool Domestic, decimal Base, decimal PerKg, string Estimate) service,
        int grams, int length, int width, int height)
    {
        var sides = new[] { length, width, height }.OrderDescending().ToArray();
        var large = sides[0] > 450 || sides[1] > 350 || sides[2] > 160;
        return service.Base + service.PerKg * Math.Ceiling(grams / 1000m) + (large ? 2.40m : 0m);
    }

    /// <summary>
    /// Any non-empty key passes as long as the Authorization header is Basic of that same key plus
    /// a colon; the real service also checks that the key belongs to an account.
    /// </summary>
    private static bool ShippingAuthorized(HttpRequest request)
    {
        var key = request.Headers["Ocp-Apim-Subscription-Key"].ToString();
        return key.Length > 0
               && request.Headers.Authorization.ToString() == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(key + ":"));
    }

    private static IResult Error(int status, string message)
        => Results.Json(new { errors = new[] { new { errorCode = status, errorMessage = message } } }, statusCode: status);
}
