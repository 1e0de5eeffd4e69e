/*
 * Exercises the shipping code resolved from PlatformTestHost. It covers the credential vault, the
 * carrier registry and its dhl and royalmail providers, rate shopping and rate locking, label
 * booking and tracking, signed carrier webhooks, handling fees and the shipping-method list. Most
 * tests first call WithCarriersAsync so that the providers can find platform-shared credentials.
 * They then build requests and shipments from the shared address and single-parcel helpers. Within
 * a test, the assertions depend on the order of the calls. Cached quotes, cancelled shipments,
 * tracking progress and posted fees carry over from one call to the next.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Biz.Shipping;
using TorroZo.Common.Platform.Biz.Audit;
using TorroZo.Common.Platform.Biz.Shipping;
using TorroZo.Data.Platform;
using TorroZo.Data.Platform.Biz.Shipping;
using TorroZo.Services.Platform.Biz.Shipping;

namespace Platform.Tests;

public class ShippingTests
{
    /// <summary>
    /// Destination for every booking and created shipment. The last tracking event of each carrier
    /// is expected to carry its city, postal code and country, joined differently by each carrier.
    /// </summary>
    private static readonly ShipmentAddress Paris = new() { Name = "Ana Lopez", Line1 = "1 Rue de Rivoli", City = "Paris", PostalCode = "75001", CountryCode = "FR" };

    /// <summary>
    /// Builds a new single-parcel list on each call, so requests and shipments never share one list
    /// instance. The quoted amounts the tests expect are for this one 2.2 kg parcel.
    /// </summary>
    private static List<Parcel> Parcels() => [new Parcel { WeightKg = 2.2m, LengthCm = 30, WidthCm = 20, HeightCm = 10, DeclaredValue = 40 }];

    /// <summary>
    /// Quote request for tenant t1 from GB, priced in GBP, where only the destination country
    /// varies.
    /// </summary>
    private static ShipmentQuoteRequest Quote(string destination)
        => new() { TenantId = "t1", OriginCountry = "GB", DestinationCountry = destination, Parcels = Parcels(), Currency = "GBP" };

    /// <summary>
    /// Booking for shipment s1 from GB to the shared address under DAP. The service code and label
    /// format vary so that tests can book different services and request different label kinds.
    /// </summary>
    private static BookingRequest Booking(string serviceCode, LabelFormat format) => new()
    {
        TenantId = "t1", ShipmentId = "s1", ServiceCode = serviceCode, OriginCountry = "GB", Destination = Paris,
        Parcels = Parcels(), Incoterm = Incoterm.Dap, LabelFormat = format
    };

    /// <summary>The platform with DHL Express and Royal Mail platform credentials stored.</summary>
    private static async Task<IServiceProvider> WithCarriersAsync(string? royalMailApiKey = "rm-key")
    {
        var services = PlatformTestHost.Start();
        var vault = services.GetRequiredService<CarrierCredentialVault>();
        // An empty tenant id stores a platform-shared credential, which the credential test shows
        // is used by tenants without a setting of their own. The final argument matches the HMAC
        // key the webhook test signs payloads with.
        await vault.StoreAsync("", "dhl", CarrierAccountMode.PlatformShared,
            new() { ["client-id"] = "dhl-id", ["client-secret"] = "dhl-secret", ["account-number"] = "950000000" }, true, "dhl-webhook");
        var royalMail = new Dictionary<string, string> { ["tracking-client-id"] = "rm-track", ["tracking-client-secret"] = "rm-track-secret" };
        // Passing null leaves out the api-key entry, which the quote-failure test uses to make
        // royalmail quoting fail while dhl keeps working.
        if (royalMailApiKey != null)
            royalMail["api-key"] = royalMailApiKey;
        // Stored without a webhook argument, unlike the dhl credential.
        await vault.StoreAsync("", "royalmail", CarrierAccountMode.PlatformShared, royalMail, true);
        return services;
    }

    /// <summary>
    /// Writes the shipment straight through the repository under tenant t1, skipping the rating and
    /// booking services, so each test can start from any status, carrier and tracking number.
    /// </summary>
    private static async Task<Shipment> CreateShipmentAsync(IServiceProvider services, string? carrierCode = null, string? serviceCode = null,
        string? trackingNumber = null, ShipmentStatus status = ShipmentStatus.Draft)
        => await services.GetRequiredService<ShipmentRepository>().CreateAsync(new Shipment
        {
            TenantId = "t1", CarrierCode = carrierCode, ServiceCode = serviceCode, TrackingNumber = trackingNumber,
            ShipmentStatus = status, Destination = Paris, Parcels = Parcels()
        });

    /// <summary>
    /// Decodes label bytes as ASCII so assertions can look for the PDF header, the ZPL start marker
    /// and the tracking number as text.
    /// </summary>
    private static string Text(LabelContent label) => Encoding.ASCII.GetString(label.Content);

    [Fact]
    public async Task Credentials_are_stored_encrypted_and_audited_and_resolve_to_the_platform_or_the_tenants_own_account()
    {
        var services = PlatformTestHost.Start();
        var vault = services.GetRequiredService<CarrierCredentialVault>();
        // The carrier code is given in upper case here, and the assertion below expects it stored
        // in lower case.
        var platform = await vault.StoreAsync("", "DHL", CarrierAccountMode.PlatformShared, new() { ["client-id"] = "platform-id" }, true);
        var own = await vault.StoreAsync("t1", "dhl", CarrierAccountMode.CustomerOwned, new() { ["client-id"] = "own-id" }, false);
        var settings = services.GetRequiredService<CarrierAccountSettingRepository>();
        // All three settings point at t1's own config. t1 is validated, t2 is validated but the
        // config belongs to t1, and t3 is not validated. Only t1 is expected to resolve it, and t2
        // and t3 get no credentials at all rather than the platform's.
        foreach (var (tenant, validated) in new[] { ("t1", true), ("t2", true), ("t3", false) })
            await settings.CreateAsync(new CarrierAccountSetting
            {
                TenantId = tenant, CarrierCode = "dhl", AccountMode = CarrierAccountMode.CustomerOwned, ByoCarrierConfigId = own.Id, CredentialsValidated = validated
            });

        Assert.Equal("dhl", platform.CarrierCode);
        Assert.DoesNotContain("platform-id", platform.EncryptedCredentials);
        // t9 has no setting, so it falls back to the platform credential, and the key lookup
        // ignores case.
        Assert.Equal("platform-id", (await vault.ResolveAsync("t9", "dhl"))!.Get("CLIENT-ID"));
        var resolved = await vault.ResolveAsync("t1", "dhl");
        Assert.Equal(("own-id", CarrierAccountMode.CustomerOwned, false), (resolved!.Get("client-id"), resolved.AccountMode, resolved.IsSandbox));
        Assert.Null(await vault.ResolveAsync("t2", "dhl"));
        Assert.Null(await vault.ResolveAsync("t3", "dhl"));

        var audit = await services.GetRequiredService<PlatformDb>().GetQuery<AuditLog>().ToListAsync();
        // Only the two StoreAsync calls count as stored-credential audits. The refused t2 lookup
        // adds a failed access entry whose resource id joins tenant and carrier.
        Assert.Equal(2, audit.Count(a => a.EventType == "CarrierCredentialStored" && a.Action == "Create"));
        Assert.Contains(audit, a => a is { EventType: "CarrierCredentialAccess", Success: false, ResourceId: "t2:dhl" });
        // A tenant id with the platform-shared mode is refused, and a blank tenant id with the
        // customer-owned mode is refused as a bad argument.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            vault.StoreAsync("t1", "dhl", CarrierAccountMode.PlatformShared, new() { ["k"] = "v" }, false));
        await Assert.ThrowsAsync<ArgumentException>(() =>
            vault.StoreAsync(" ", "dhl", CarrierAccountMode.CustomerOwned, new() { ["k"] = "v" }, false));
    }

    [Fact]
    public void The_registry_finds_the_carriers_serving_a_destination_and_a_carrier_by_code()
    {
        var registry = PlatformTestHost.Start().GetRequiredService<CarrierProviderRegistry>();

        // The country is trimmed and matched without case. Both carriers serve GB, listed dhl
        // first, while MX gets only dhl and an unserved code gives an empty list.
        Assert.Equal(["dhl", "royalmail"], registry.Resolve(" gb ").Select(p => p.CarrierCode));
        Assert.Equal(["dhl"], registry.Resolve("MX").Select(p => p.CarrierCode));
        Assert.Empty(registry.Resolve("ZZ"));
        // Lookup by code also ignores case, and an unregistered code returns null rather than
        // throwing.
        Assert.Equal("royalmail", registry.GetByCarrierCode("RoyalMail")!.CarrierCode);
        Assert.Null(registry.GetByCarrierCode("ups"));
    }

    [Fact]
    public async Task Dhl_express_quotes_books_reprints_cancels_and_tracks_through_the_stand_in()
    {
        var dhl = (await WithCarriersAsync()).GetRequiredService<CarrierProviderRegistry>().GetByCarrierCode("dhl")!;

        var quotes = await dhl.QuoteRatesAsync(Quote("FR"), default);
        // dhl offers two services to FR, P and W, with different prices and delivery days.
        Assert.Equal([("P", 34.25m, 2), ("W", 21.75m, 4)], quotes.Select(q => (q.ServiceCode, q.Amount, q.EstimatedDeliveryDays)));
        var booked = await dhl.BookShipmentAsync(Booking("P", LabelFormat.Zpl), default);
        // For dhl the carrier label id is the tracking number, and cost and currency come from the
        // P quote.
        Assert.Equal((34.25m, "GBP", LabelFormat.Zpl, booked.TrackingNumber), (booked.Cost, booked.Currency, booked.LabelFormat, booked.CarrierLabelId));
        // A label booked as ZPL can be reprinted as PDF by label id.
        var label = await dhl.PrintLabelAsync(booked.CarrierLabelId!, LabelFormat.Pdf, default);
        Assert.StartsWith("%PDF", Text(label));
        Assert.Contains(booked.TrackingNumber, Text(label));
        Assert.True(await dhl.CancelShipmentAsync(booked.CarrierShipmentId, default));
        // The second cancel of the same shipment returns false instead of throwing.
        Assert.False(await dhl.CancelShipmentAsync(booked.CarrierShipmentId, default));

        var tracked = await dhl.BookShipmentAsync(Booking("W", LabelFormat.Pdf), default);
        // Each TrackAsync call adds one event. The first call returns a single InTransit event,
        // and the fifth returns five events ending in Delivered.
        Assert.Equal([ShipmentStatus.InTransit], (await dhl.TrackAsync(tracked.TrackingNumber, default)).Select(e => e.Status));
        for (var i = 0; i < 3; i++)
            await dhl.TrackAsync(tracked.TrackingNumber, default);
        var events = await dhl.TrackAsync(tracked.TrackingNumber, default);
        Assert.Equal((5, ShipmentStatus.Delivered, "Paris 75001-FR"), (events.Length, events[^1].Status, events[^1].Location));
        // Cancelling after the shipment has been tracked to delivery is refused with false.
        Assert.False(await dhl.CancelShipmentAsync(tracked.CarrierShipmentId, default));
        // An unknown tracking number raises CarrierQuoteException, not an empty event list.
        await Assert.ThrowsAsync<CarrierQuoteException>(() => dhl.TrackAsync("0000000000", default));
    }

    [Fact]
    public async Task Royal_mail_quotes_books_reprints_cancels_and_tracks_through_the_stand_in()
    {
        var royalMail = (await WithCarriersAsync()).GetRequiredService<CarrierProviderRegistry>().GetByCarrierCode("royalmail")!;

        var quotes = await royalMail.QuoteRatesAsync(Quote("GB"), default);
        // Domestic GB quotes come back as two services, cheaper and slower TPS48 and faster TPN24.
        Assert.Equal([("TPN24", 6.50m, 1), ("TPS48", 5.20m, 3)], quotes.Select(q => (q.ServiceCode, q.Amount, q.EstimatedDeliveryDays)));
        // TPS48 is quoted only for GB, so booking it to the FR address fails.
        await Assert.ThrowsAsync<CarrierQuoteException>(() => royalMail.BookShipmentAsync(Booking("TPS48", LabelFormat.Pdf), default));
        var booked = await royalMail.BookShipmentAsync(Booking("MTI", LabelFormat.ZebraZpl), default);
        // Unlike dhl, royalmail's label id equals its shipment id.
        Assert.Equal((23.10m, "GBP", booked.CarrierShipmentId), (booked.Cost, booked.Currency, booked.CarrierLabelId));
        var label = await royalMail.PrintLabelAsync(booked.CarrierLabelId!, LabelFormat.ZebraZpl, default);
        // The ZebraZpl format yields content type application/zpl, starting with ^XA and
        // containing the tracking number.
        Assert.Equal(("application/zpl", true), (label.ContentType, Text(label).StartsWith("^XA") && Text(label).Contains(booked.TrackingNumber)));
        Assert.True(await royalMail.CancelShipmentAsync(booked.CarrierShipmentId, default));
        Assert.False(await royalMail.CancelShipmentAsync(booked.CarrierShipmentId, default));

        var tracked = await royalMail.BookShipmentAsync(Booking("MPR", LabelFormat.Pdf), default);
        // Here the fourth TrackAsync call reaches Delivered, one event per call, and the location
        // joins city, postal code and country with spaces.
        Assert.Equal([ShipmentStatus.InTransit], (await royalMail.TrackAsync(tracked.TrackingNumber, default)).Select(e => e.Status));
        for (var i = 0; i < 2; i++)
            await royalMail.TrackAsync(tracked.TrackingNumber, default);
        var events = await royalMail.TrackAsync(tracked.TrackingNumber, default);
        Assert.Equal((4, ShipmentStatus.Delivered, "Paris 75001 FR"), (events.Length, events[^1].Status, events[^1].Location));
        // Reprinting an unknown label id raises CarrierQuoteException.
        await Assert.ThrowsAsync<CarrierQuoteException>(() => royalMail.PrintLabelAsync("unknown", LabelFormat.Pdf, default));
    }

    [Fact]
    public async Task Rate_shopping_ranks_every_carriers_quotes_caches_them_and_shapes_them_for_checkout_and_admin()
    {
        var services = await WithCarriersAsync();
        var rating = services.GetRequiredService<RatingService>();

        var admin = await rating.GetQuotesAsync("t1", Quote("GB"), RateShoppingSurface.AdminRateShopping, rateShoppingEnabled: true);
        // The admin surface merges both carriers' quotes and sorts them by ascending amount. dhl
        // quotes its N service for GB, not the P and W services it offers to FR.
        Assert.Equal([("royalmail", "TPS48", 5.20m), ("royalmail", "TPN24", 6.50m), ("dhl", "N", 12.50m)],
            admin.Select(o => (o.CarrierCode, o.ServiceCode, o.Amount)));
        // Offers fetched from carriers are marked live on the admin surface.
        Assert.All(admin, o => Assert.Equal(RateSource.Live, o.Source));
        // After the live call, a cache entry exists under this key for t1's GB-to-GB GBP request.
        Assert.NotNull(await services.GetRequiredService<IShippingRateCacheRepository>().GetAsync("rs:t1:GB:GB:-:-:3:GBP:-"));

        // Royal Mail can no longer quote, so these offers come from the cache.
        await services.GetRequiredService<CarrierCredentialVault>().StoreAsync("", "royalmail", CarrierAccountMode.PlatformShared, new() { ["x"] = "y" }, true);
        var checkout = await rating.GetQuotesAsync("t1", Quote("GB"), RateShoppingSurface.Checkout, rateShoppingEnabled: true, checkoutDiscountPercent: 10);
        // The checkout amounts are the cached amounts less the 10% discount: 5.20 × 0.9 = 4.68,
        // 6.50 × 0.9 = 5.85 and 12.50 × 0.9 = 11.25.
        Assert.Equal([4.68m, 5.85m, 11.25m], checkout.Select(o => o.Amount));
        // Checkout offers carry no source, unlike admin offers.
        Assert.All(checkout, o => Assert.Null(o.Source));
    }

    [Fact]
    public async Task A_carrier_that_fails_to_quote_does_not_sink_the_others_and_rate_shopping_is_off_by_default()
    {
        var rating = (await WithCarriersAsync(royalMailApiKey: null)).GetRequiredService<RatingService>();

        // Rate shopping is off unless enabled, so checkout gets no offers at all.
        Assert.Empty(await rating.GetQuotesAsync("t1", Quote("GB"), RateShoppingSurface.Checkout));
        // royalmail has no api-key, so its quote fails and only dhl's offers are returned, with no
        // exception.
        Assert.Equal(["dhl"], (await rating.GetQuotesAsync("t1", Quote("GB"), RateShoppingSurface.Checkout, rateShoppingEnabled: true))
            .Select(o => o.CarrierCode));
        // Tenant t2 is refused outright with InvalidOperationException, while t1 is served.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            rating.GetQuotesAsync("t2", Quote("GB"), RateShoppingSurface.Checkout, rateShoppingEnabled: true));
    }

    [Fact]
    public async Task A_chosen_rate_is_locked_onto_the_shipment_until_it_is_booked()
    {
        var services = await WithCarriersAsync();
        var rating = services.GetRequiredService<RatingService>();
        var shipments = services.GetRequiredService<ShipmentRepository>();
        var id = (await CreateShipmentAsync(services)).Id.ToString();
        // The first checkout offer is the cheapest, royalmail TPS48 at the discounted 4.68.
        var offer = (await rating.GetQuotesAsync("t1", Quote("GB"), RateShoppingSurface.Checkout, rateShoppingEnabled: true, checkoutDiscountPercent: 10))[0];

        await rating.LockRateAsync("t1", id, offer);

        var locked = (await shipments.GetByIdAsync(id))!;
        // Locking copies carrier, service and the discounted amount onto the shipment. The
        // snapshot is marked LiveApi even though the checkout offer itself had no source.
        Assert.Equal(("royalmail", "TPS48", 4.68m, "GBP", RateSource.LiveApi),
            (locked.CarrierCode, locked.ServiceCode, locked.CostAmount, locked.CostCurrency, locked.RateSnapshot!.Source));
        // A tenant other than the shipment's owner cannot lock its rate.
        await Assert.ThrowsAsync<InvalidOperationException>(() => rating.LockRateAsync("t2", id, offer));
        locked.ShipmentStatus = ShipmentStatus.Booked;
        await shipments.UpdateAsync(locked);
        // Once the shipment is Booked, locking any other rate is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => rating.LockRateAsync("t1", id, offer with { CarrierCode = "dhl" }));
    }

    [Fact]
    public async Task A_locked_shipment_is_booked_its_label_reprinted_and_its_tracking_polled_into_events()
    {
        var services = await WithCarriersAsync();
        var fulfilment = services.GetRequiredService<ShipmentFulfillmentService>();
        // The shipment starts RateLocked on dhl service P, the state booking expects.
        var id = (await CreateShipmentAsync(services, "dhl", "P", status: ShipmentStatus.RateLocked)).Id.ToString();

        var booked = await fulfilment.BookLabelAsync("t1", id);
        // Booking to the shared FR address charges the P price quoted in the dhl test, 34.25.
        Assert.Equal((ShipmentStatus.Booked, 34.25m), (booked.ShipmentStatus, booked.CostAmount));
        Assert.Contains(booked.TrackingNumber!, Text(await fulfilment.ReprintLabelAsync("t1", id)));
        // The first poll moves the shipment to InTransit. Five polls in all match the five
        // tracking calls dhl needs to reach Delivered.
        Assert.Equal(ShipmentStatus.InTransit, (await fulfilment.PollTrackingAsync("t1", id)).ShipmentStatus);
        for (var i = 0; i < 4; i++)
            await fulfilment.PollTrackingAsync("t1", id);

        var stored = (await services.GetRequiredService<ShipmentRepository>().GetByIdAsync(id))!;
        Assert.Equal(ShipmentStatus.Delivered, stored.ShipmentStatus);
        // Poll events are stored on the shipment, and every one is marked as coming from polling.
        Assert.Equal([ShipmentStatus.InTransit, ShipmentStatus.Delivered], stored.Events.Select(e => e.Status).Distinct());
        Assert.All(stored.Events, e => Assert.Equal(ShipmentEventSource.Poll, e.Source));
        // A booked shipment cannot be booked again, and another tenant cannot poll it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => fulfilment.BookLabelAsync("t1", id));
        await Assert.ThrowsAsync<InvalidOperationException>(() => fulfilment.PollTrackingAsync("t2", id));
    }

    [Fact]
    public async Task A_signed_carrier_webhook_moves_the_shipment_forward_and_bad_signatures_and_replays_are_refused()
    {
        var services = await WithCarriersAsync();
        var webhooks = services.GetRequiredService<ShippingWebhookService>();
        var id = (await CreateShipmentAsync(services, "dhl", "P", "1234567890", ShipmentStatus.Booked)).Id.ToString();
        // Signs a payload as the dhl webhook expects: HMAC-SHA256 over its UTF-8 bytes with the
        // key stored for dhl, hex encoded behind a sha256= prefix.
        static string Sign(string payload) => "sha256=" + Convert.ToHexString(HMACSHA256.HashData("dhl-webhook"u8, Encoding.UTF8.GetBytes(payload)));
        const string inTransit = """{"trackingNumber":"1234567890","status":"InTransit","location":"Leipzig"}""";
        const string booked = """{"trackingNumber":"1234567890","status":"Booked"}""";
        const string early = """{"trackingNumber":"5550001111","status":"InTransit"}""";

        // A valid signature for a different payload is rejected as unauthorized.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => webhooks.IngestAsync("dhl", inTransit, Sign(booked)));
        // The carrier code is trimmed and matched without case, and the returned event carries the
        // payload's location.
        Assert.Equal("Leipzig", (await webhooks.IngestAsync(" DHL ", inTransit, Sign(inTransit))).Location);
        // Resending the same signed payload is refused as a replay.
        await Assert.ThrowsAsync<InvalidOperationException>(() => webhooks.IngestAsync("dhl", inTransit, Sign(inTransit)));
        // A bare Base64 signature without the prefix is accepted too.
        await webhooks.IngestAsync("dhl", booked, Convert.ToBase64String(HMACSHA256.HashData("dhl-webhook"u8, Encoding.UTF8.GetBytes(booked))));

        var stored = (await services.GetRequiredService<ShipmentRepository>().GetByIdAsync(id))!;
        // The later Booked event is recorded in arrival order, but the shipment's status stays
        // InTransit.
        Assert.Equal(ShipmentStatus.InTransit, stored.ShipmentStatus);
        Assert.Equal([ShipmentStatus.InTransit, ShipmentStatus.Booked], stored.Events.Select(e => e.Status));
        // A royalmail webhook naming a dhl shipment's tracking number is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => webhooks.IngestAsync("royalmail", booked, Sign(booked)));

        // A delivery that arrives before its shipment is stored is taken when the carrier retries it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => webhooks.IngestAsync("dhl", early, Sign(early)));
        // Storing the shipment with the tracking number lets the same payload that failed above
        // succeed on retry.
        await CreateShipmentAsync(services, "dhl", "P", "5550001111", ShipmentStatus.Booked);
        Assert.Equal(ShipmentStatus.InTransit, (await webhooks.IngestAsync("dhl", early, Sign(early))).Status);
    }

    [Fact]
    public async Task A_handling_fee_is_posted_once_per_tenant_event_and_subject_and_can_be_reversed()
    {
        var services = PlatformTestHost.Start();
        // t1 has a fixed 2.50 fee per shipment and a 5% order fee kept between 1 and 3. No other
        // tenant has a schedule.
        await services.GetRequiredService<HandlingFeeScheduleRepository>().CreateAsync(new HandlingFeeSchedule
        {
            TenantId = "t1",
            Rules =
            [
                new() { EventType = HandlingFeeEventType.ShipmentCreation, LineItemName = "Shipment handling", Currency = "GBP", Amount = 2.50m },
                new() { EventType = HandlingFeeEventType.OrderAcceptance, LineItemName = "Order handling", Currency = "GBP", RatePercent = 0.05m, MinimumAmount = 1m, MaximumAmount = 3m }
            ]
        });
        var fees = services.GetRequiredService<HandlingFeeService>();

        var posted = await fees.PostFeeAsync("t1", HandlingFeeEventType.ShipmentCreation, "s1");
        Assert.Equal(("Shipment handling", 2.50m, "GBP"), (posted!.LineItemName, posted.Amount, posted.Currency));
        // Posting the same tenant, event and subject again returns null rather than a second fee.
        Assert.Null(await fees.PostFeeAsync("t1", HandlingFeeEventType.ShipmentCreation, "s1"));
        // 5% of 100 is 5, which is capped at the 3 maximum.
        Assert.Equal(3m, (await fees.PostFeeAsync("t1", HandlingFeeEventType.OrderAcceptance, "o1", 100m))!.Amount);
        // t2 has no schedule, so no fee is posted even for the same subject.
        Assert.Null(await fees.PostFeeAsync("t2", HandlingFeeEventType.ShipmentCreation, "s1"));
        Assert.True(await fees.ReverseFeeAsync("t1", HandlingFeeEventType.ShipmentCreation, "s1"));
        // A second reversal of the same fee returns false.
        Assert.False(await fees.ReverseFeeAsync("t1", HandlingFeeEventType.ShipmentCreation, "s1"));
        // After a reversal the same subject still cannot be charged again.
        Assert.Null(await fees.PostFeeAsync("t1", HandlingFeeEventType.ShipmentCreation, "s1"));
    }

    [Theory]
    [InlineData(2.5, 0.05, null, 2.5)]
    [InlineData(null, 0.05, 10.0, 1.0)]
    [InlineData(null, 0.05, 40.0, 2.0)]
    [InlineData(null, 0.05, 100.0, 3.0)]
    [InlineData(null, 0.05, 0.0, null)]
    public void A_fee_is_fixed_or_a_percentage_floored_and_capped(double? amount, double rate, double? percentageBase, double? expected)
    {
        // Traces: a fixed amount of 2.5 wins over the rate. 5% of 10 is 0.5, raised to the 1
        // floor. 5% of 40 is 2, inside the range. 5% of 100 is 5, capped at 3. A zero base gives
        // no fee at all.
        var rule = new HandlingFeeRule { Amount = (decimal?)amount, RatePercent = (decimal)rate, MinimumAmount = 1m, MaximumAmount = 3m };

        Assert.Equal((decimal?)expected, HandlingFeeService.ComputeAmount(rule, (decimal?)percentageBase));
    }

    [Fact]
    public async Task Shipping_methods_are_listed()
    {
        var services = PlatformTestHost.Start();
        var repository = services.GetRequiredService<ShippingMethodRepository>();
        await repository.CreateAsync(new ShippingMethod { Name = "Standard", Type = ShippingMethodType.Flat, FlatRate = 3.95m, IsActive = true });
        // This method is inactive and has no flat rate, yet the default query lists it after the
        // first, in creation order.
        await repository.CreateAsync(new ShippingMethod { Name = "Heavy", Type = ShippingMethodType.ByWeight });

        var methods = await services.GetRequiredService<ShippingMethodService>().GetShippingMethodsAsync(new ShippingMethodQuery());

        Assert.Equal(["Standard", "Heavy"], methods.Select(m => m.Name));
    }
}
