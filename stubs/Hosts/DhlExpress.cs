// Stand-in for DHL Express (MyDHL API 2.6) under /mydhlapi/2.6/: rates, shipments, cancellation,
// label images and tracking. Every call must carry Basic credentials (client id and secret). Rates
// are computed from the request's weight, dimensions (volumetric weight at 5000 cm³/kg) and lane;
// bookings are kept, and each tracking call moves a booked shipment one checkpoint further until it
// is delivered. A shipment can be cancelled until it is picked up.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace StubHosts;

public static class DhlExpress
{
    private static readonly ConcurrentDictionary<string, Booking> Bookings = new();

    private static readonly string[] Europe =
        ["GB", "IE", "FR", "DE", "NL", "BE", "ES", "IT", "PT", "AT", "CH", "DK", "SE", "NO", "FI", "PL", "CZ"];

    /// <summary>The products, with base price, price per kg and days in transit for zones 1 (domestic), 2 (Europe) and 3 (world); 0 days: not offered.</summary>
    private static readonly (string Code, string Name, decimal[] Base, decimal[] PerKg, int[] Days)[] Products =
    [
        ("N", "EXPRESS DOMESTIC", [9.50m, 0m, 0m], [1.20m, 0m, 0m], [1, 0, 0]),
        ("P", "EXPRESS WORLDWIDE", [0m, 24.00m, 38.00m], [0m, 4.10m, 7.80m], [0, 2, 3]),
        ("W", "ECONOMY SELECT", [0m, 16.00m, 0m], [0m, 2.30m, 0m], [0, 4, 0])
    ];

    /// <summary>The checkpoints of a shipment, in order; the first ones happen at the origin.</summary>
    private static readonly (string Code, string Description, bool AtOrigin)[] Route =
    [
        ("PU", "Shipment picked up", true),
        ("PL", "Processed at origin facility", true),
        ("AF", "Arrived at destination facility", false),
        ("WC", "With delivery courier", false),
        ("OK", "Delivered", false)
    ];

    private sealed class Booking
    {
        public required string TrackingNumber { get; init; }
        public required string ProductName { get; init; }
        public required string OriginLocation { get; init; }
        public required string DestinationLocation { get; init; }
        public required string Receiver { get; init; }
        public decimal WeightKg { get; init; }
        public bool Cancelled { get; set; }
        public List<DateTime> Checkpoints { get; } = [];

        public byte[] Label(string? format) => ShippingLabel.Render(format, "DHL EXPRESS", ProductName,
            $"WAYBILL {TrackingNumber}", $"TO: {Receiver}", DestinationLocation,
            $"{WeightKg.ToString("0.###", CultureInfo.InvariantCulture)} KG");
    }

    public static void MapDhlExpress(this WebApplication app)
    {
        var api = app.MapGroup("/mydhlapi/2.6");
        api.AddEndpointFilter(async (context, next) =>
            Authorized(context.HttpContext.Request) ? await next(context) : Problem(401, "Invalid or missing credentials"));

        api.MapGet("/rates", (HttpRequest request) =>
        {
            var query = request.Query;
            string? origin = query["originCountryCode"], destination = query["destinationCountryCode"];
            var weight = Number(query["weight"]);
            if (string.IsNullOrEmpty(query["accountNumber"]) || string.IsNullOrEmpty(origin) || string.IsNullOrEmpty(destination)
                || weight is not > 0m)
                return Problem(400, "accountNumber, originCountryCode, destinationCountryCode and a positive weight are required");
            // Rates here come only from the fixed product table below, whereas the real MyDHL API
            // prices a lane from the rates of the account that asks.
            var chargeable = Math.Max(weight.Value, Number(query["length"]) * Number(query["width"]) * Number(query["height"]) / 5000m ?? 0m);
            var planned = DateTime.TryParse(query["plannedShippingDate"], CultureInfo.InvariantCulture, out var date) ? date : DateTime.UtcNow.Date;
            var currency = string.IsNullOrEmpty(query["currencyCode"]) ? "GBP" : query["currencyCode"].ToString();
            var zone = Zone(origin, destination);
            return Results.Json(new
            {
                products = Products.Where(p => p.Days[zone] > 0).Select(p => new
                {
                    productCode = p.Code,
                    productName = p.Name,
                    price = new { amount = Price(p, zone, chargeable), currency },
                    totalPrice = new[] { new { amount = Price(p, zone, chargeable), currency } },
                    deliveryTime = planned.AddDays(p.Days[zone]).ToString("yyyy-MM-dd'T'18:00:00", CultureInfo.InvariantCulture)
                })
            });
        });

        api.MapPost("/shipments", async (HttpRequest request) =>
        {
            using var document = await JsonDocument.ParseAsync(request.Body);
            var root = document.RootElement;
            var shipper = Get(root, "customerDetails", "shipperDetails");
            var receiver = Get(root, "customerDetails", "receiverDetails");
            string? origin = Text(shipper, "countryCode"), destination = Text(receiver, "countryCode");
            var product = Products.FirstOrDefault(p => p.Code == Text(root, "productCode"));
            var packages = Get(root, "content", "packages") is { ValueKind: JsonValueKind.Array } list ? list.EnumerateArray().ToList() : [];
            var account = Get(root, "accounts") is { ValueKind: JsonValueKind.Array } accounts && accounts.GetArrayLength() > 0
                ? Text(accounts[0], "number") : null;
            if (origin == null || destination == null || string.IsNullOrEmpty(account) || product.Code == null || packages.Count == 0)
                return Problem(400, "productCode, shipper and receiver countryCode, a shipper account and packages are required");
            var zone = Zone(origin, destination);
            if (product.Days[zone] == 0)
                return Problem(400, $"Product {product.Code} is not offered from {origin} to {destination}");

            var weight = packages.Sum(p => Number(Get(p, "weight")) ?? 0m);
            var chargeable = packages.Sum(p => Math.Max(Number(Get(p, "weight")) ?? 0m,
                (Number(Get(p, "dimensions", "length")) * Number(Get(p, "dimensions", "width")) * Number(Get(p, "dimensions", "height")) ?? 0m) / 5000m));
            var booking = new Booking
            {
                TrackingNumber = Random.Shared.NextInt64(1_000_000_000, 10_000_000_000).ToString(CultureInfo.InvariantCulture),
                ProductName = product.Name,
                OriginLocation = $"{Text(shipper, "cityName") ?? origin}-{origin}",
                DestinationLocation = $"{Text(receiver, "cityName") ?? destination} {Text(receiver, "postalCode")}-{destination}",
                Receiver = Text(receiver, "fullName") ?? Text(receiver, "companyName") ?? "",
                WeightKg = weight
            };
            Bookings[booking.TrackingNumber] = booking;
            var currency = Text(Get(root, "content"), "declaredValueCurrency") ?? "GBP";
            var format = Text(Get(root, "outputImageProperties"), "typeCode") ?? "PDF";
            return Results.Json(new
            {
                shipmentTrackingNumber = booking.TrackingNumber,
                shipmentCharges = new[] { new { price = new { amount = Price(product, zone, chargeable), currency } } },
                documents = new[] { new { typeCode = "label", imageFormat = format, content = Convert.ToBase64String(booking.Label(format)) } }
            });
        });

        api.MapMethods("/shipments/{id}/cancellation", ["PATCH"], (string id) =>
        {
            if (!Bookings.TryGetValue(id, out var booking))
                return Problem(404, $"Shipment {id} not found");
            lock (booking)
            {
                if (booking.Cancelled || booking.Checkpoints.Count > 0)
                    return Problem(400, $"Shipment {id} is {(booking.Cancelled ? "already cancelled" : "picked up")} and cannot be cancelled");
                booking.Cancelled = true;
            }
            return Results.Json(new { shipmentTrackingNumber = id, status = "cancelled" });
        });

        api.MapGet("/shipments/{id}/label-image", (string id, string? imageFormat) =>
            Bookings.TryGetValue(id, out var booking)
                ? Results.Json(new { imageFormat = imageFormat ?? "PDF", image = Convert.ToBase64String(booking.Label(imageFormat)) })
                : Problem(404, $"Shipment {id} not found"));

        api.MapGet("/tracking", (string shipmentTrackingNumber) =>
        {
            if (!Bookings.TryGetValue(shipmentTrackingNumber, out var booking))
                return Problem(404, $"No shipment found for {shipmentTrackingNumber}");
            lock (booking)
            {
                if (!booking.Cancelled && booking.Checkpoints.Count < Route.Length)
                    booking.Checkpoints.Add(DateTime.UnixEpoch.AddSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                var events = booking.Checkpoints.Select((at, i) => new
                {
                    typeCode = Route[i].Code,
                    description = Route[i].Description,
                    date = at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    time = at.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    gmtOffset = "+00:00",
                    serviceArea = new[] { new { description = Route[i].AtOrigin ? booking.OriginLocation : booking.DestinationLocation } }
                }).ToList();
                return Results.Json(new { shipments = new[] { new { shipmentTrackingNumber, events } } });
            }
        });
    }

    /// <summary>0 for a domestic lane, 1 within Europe, 2 for the rest of the world.</summary>
    private static int Zone(string origin, string destination)
        => origin == destination ? 0 : Europe.Contains(origin) && Europe.Contains(destination) ? 1 : 2;

    /// <summary>Base plus the per-kg price of the chargeable weight rounded up to the next half kilogram.</summary>
    private static decimal Price((string Code, string Name, decimal[] Base, decimal[] PerKg, int[] Days) product, int zone, decimal chargeableKg)
        => decimal.Round(product.Base[zone] + product.PerKg[zone] * Math.Ceiling(chargeableKg * 2m) / 2m, 2);

    /// <summary>
    /// Any Basic pair with a non-empty id and secret is accepted here. The real MyDHL API instead
    /// checks the pair against registered credentials and answers 401 when they do not match.
    /// </summary>
    private static bool Authorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.Ordinal))
            return false;
        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header["Basic ".Length..])).Split(':', 2);
            return pair.Length == 2 && pair[0].Length > 0 && pair[1].Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static IResult Problem(int status, string detail)
        => Results.Json(new { status, title = status == 401 ? "Unauthorized" : status == 404 ? "Not Found" : "Bad Request", detail }, statusCode: status);

    private static decimal? Number(string? text)
        => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;

    private static decimal? Number(JsonElement? element) => element is { ValueKind: JsonValueKind.Number } e ? e.GetDecimal() : null;

    private static JsonElement? Get(JsonElement? element, params string[] path)
    {
        foreach (var name in path)
            element = element is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var child) ? child : null;
        return element;
    }

    private static string? Text(JsonElement? element, string name)
        => Get(element, name) is { ValueKind: JsonValueKind.String } e && e.GetString() is { Length: > 0 } text ? text : null;
}
