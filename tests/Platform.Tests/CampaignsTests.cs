/*
 * Drives the campaign side of the platform through services resolved from a fresh
 * PlatformTestHost: campaign CRUD and status changes, a single A/B test per campaign, segment
 * counts and previews over seeded customers and orders, and promotion management and code
 * validation. The tenant-scoped tests first call StartAsTenant, which puts a tenant_id claim on
 * the HttpContext. They then call SeedAudienceAsync, and every segment expectation is derived from
 * its customers, orders and merchants. Promotion tests build their data through NewPromotion,
 * whose defaults fix the discount arithmetic the assertions check.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Biz.Campaigns;
using TorroZo.Biz.Customers;
using TorroZo.Biz.Merchants;
using TorroZo.Biz.Orders;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Campaigns;
using TorroZo.Data.Platform;
using TorroZo.Services.Platform.Biz.Campaigns;

namespace Platform.Tests;

public class CampaignsTests
{
    /// <summary>
    /// Static, so every test in this class shares the same owning merchant and acting user ids;
    /// ownership checks are exercised by passing a fresh id in place of Merchant.
    /// </summary>
    private static readonly DbObjectId Merchant = DbObjectId.NewId();
    private static readonly DbObjectId User = DbObjectId.NewId();

    [Fact]
    public async Task Campaigns_are_created_read_listed_updated_moved_between_statuses_and_deleted()
    {
        var campaigns = PlatformTestHost.Start().GetRequiredService<CampaignService>();
        // The null-forgiving operator asserts that CreateAsync returned the stored campaign; its
        // Id is what every later call in this test addresses.
        var spring = (await campaigns.CreateAsync(new Campaign { Name = "Spring sale", Type = "email" }))!;
        await campaigns.CreateAsync(new Campaign { Name = "Autumn sale", Type = "sms", Status = Campaign.CampaignStatus.Active });
        var id = spring.Id.ToString();

        Assert.Equal("Spring sale", (await campaigns.GetByIdAsync(id))!.Name);
        // Search and filters are expected to ignore case: SPRING matches Spring sale, and SMS with
        // active matches the campaign created with sms and Active.
        Assert.Equal(["Spring sale"], (await campaigns.ListAsync(search: "SPRING")).Select(c => c.Name));
        Assert.Equal(["Autumn sale"], (await campaigns.ListAsync(type: "SMS", status: "active")).Select(c => c.Name));
        spring.Description = "Ten percent off";
        Assert.True(await campaigns.UpdateAsync(spring));
        Assert.True(await campaigns.UpdateStatusAsync(id, "paused"));
        // An unknown status name is refused with false rather than an exception, and the next
        // assertion shows that the paused status stayed in place.
        Assert.False(await campaigns.UpdateStatusAsync(id, "sleeping"));
        Assert.Equal(("Ten percent off", Campaign.CampaignStatus.Paused), ((await campaigns.GetByIdAsync(id))!.Description, (await campaigns.GetByIdAsync(id))!.Status));
        Assert.True(await campaigns.DeleteAsync(id));
        Assert.Null(await campaigns.GetByIdAsync(id));
        // After deletion a status change finds no campaign and reports false.
        Assert.False(await campaigns.UpdateStatusAsync(id, "active"));
    }

    [Fact]
    public async Task A_campaign_has_one_ab_test_which_is_updated_and_completed_by_declaring_a_winner()
    {
        var services = PlatformTestHost.Start();
        var campaign = (await services.GetRequiredService<CampaignService>().CreateAsync(new Campaign { Name = "c", OwnerMerchantId = Merchant }))!;
        var tests = services.GetRequiredService<ABTestService>();

        // An id other than the campaign's OwnerMerchantId yields null, so no test is created for a
        // merchant that does not own the campaign.
        Assert.Null(await tests.CreateABTestAsync(campaign.Id, DbObjectId.NewId(), new CreateABTestRequest { Name = "other merchant" }, User));
        var created = await tests.CreateABTestAsync(campaign.Id, Merchant, new CreateABTestRequest { Name = "Subject", VariantAPercentage = 30 }, User);
        Assert.Equal((ABTestStatus.Draft, 30), (created!.TestStatus, created.VariantAPercentage));
        // A campaign holds at most one A/B test: a second create for the same campaign yields
        // null.
        Assert.Null(await tests.CreateABTestAsync(campaign.Id, Merchant, new CreateABTestRequest { Name = "second" }, User));

        // Only VariantAPercentage and Notes are set. The test expects a zero percentage to be
        // stored as given and Name to stay Subject, so unset request fields leave the test
        // unchanged.
        var updated = await tests.UpdateABTestAsync(campaign.Id, Merchant, new UpdateABTestRequest { VariantAPercentage = 0, Notes = "n" });
        Assert.Equal((0, "Subject", "n"), (updated!.VariantAPercentage, updated.Name, updated.Notes));
        // Lower-case a is refused with null while B on the next line completes the test, so the
        // winning variant is expected in its exact form.
        Assert.Null(await tests.DeclareWinnerAsync(campaign.Id, Merchant, new DeclareWinnerRequest { WinningVariant = "a" }));
        Assert.Equal(ABTestStatus.Completed, (await tests.DeclareWinnerAsync(campaign.Id, Merchant, new DeclareWinnerRequest { WinningVariant = "B" }))!.TestStatus);
        var results = (await tests.GetResultsAsync(campaign.Id, Merchant))!;
        Assert.Equal(("B", ABTestStatus.Completed, created.Id), (results.WinningVariant, results.TestStatus, results.Id));
        Assert.Equal("Subject", (await tests.GetABTestAsync(campaign.Id, Merchant))!.Name);
        // Results are scoped to the owning merchant; a foreign id yields null.
        Assert.Null(await tests.GetResultsAsync(campaign.Id, DbObjectId.NewId()));
    }

    /// <summary>
    /// Tenant t1 holds an active account and customers alice (two orders, 100 and 200 days old),
    /// bob (one cancelled order), carol (no order) and erin (inactive, no order); dave is of tenant t2.
    /// </summary>
    private static async Task<(Merchant Account, Order AliceOrder)> SeedAudienceAsync(IServiceProvider services)
    {
        var customers = services.GetRequiredService<ICustomerRepository>() as TorroZo.Data.Platform.Accounts.CustomerRepository;
        // Each email gets a leading space and an upper-case name, and the preview assertions
        // expect them back trimmed and in lower case. Region carries the tenant, t1 unless given.
        async Task<Customer> Customer(string name, string region = "t1", EntityStatus status = EntityStatus.Active)
            => await customers!.CreateAsync(new Customer { Email = $" {name.ToUpper()}@x.test", FirstName = name, Region = region, Status = status });
        // Tuple elements are awaited left to right, so alice, bob and dave are created in that
        // order, before carol and erin.
        var (alice, bob, dave) = (await Customer("alice"), await Customer("bob"), await Customer("dave", "t2"));
        await Customer("carol");
        await Customer("erin", status: EntityStatus.Inactive);
        var orders = services.GetRequiredService<IOrderRepository>();
        // The order ages fix the recency segments: alice's latest order is 100 days old and her
        // oldest is 200 days old.
        var aliceOrder = await orders.CreateAsync(new Order { CustomerId = alice.Id, OrderDate = DateTime.UtcNow.AddDays(-100) });
        await orders.CreateAsync(new Order { CustomerId = alice.Id, OrderDate = DateTime.UtcNow.AddDays(-200) });
        // Bob's only order is cancelled, and the segment cases treat him as a customer without an
        // order.
        await orders.CreateAsync(new Order { CustomerId = bob.Id, Status = OrderStatus.Canceled });
        await orders.CreateAsync(new Order { CustomerId = dave.Id });
        var merchants = services.GetRequiredService<IMerchantRepository>();
        // Of the three merchants only Shop is both active and in t1; Other belongs to t2 and
        // Closed is closed, which the refusal cases rely on.
        await merchants.CreateAsync(new Merchant { BusinessName = "Other", Region = "t2", Status = MerchantStatus.Active });
        await merchants.CreateAsync(new Merchant { BusinessName = "Closed", Region = "t1", Status = MerchantStatus.Closed });
        var account = await merchants.CreateAsync(new Merchant { BusinessName = "Shop", Region = "t1", Status = MerchantStatus.Active });
        return (account, aliceOrder);
    }

    /// <summary>The platform, called by tenant t1 (set here, not in an async method, so that it flows to the caller).</summary>
    private static IServiceProvider StartAsTenant()
    {
        var services = PlatformTestHost.Start();
        // A ClaimsIdentity with a non-empty authentication type counts as authenticated, and its
        // tenant_id claim gives the caller's tenant, t1.
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
        {
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("tenant_id", "t1")], "test"))
        };
        return services;
    }

    [Fact]
    public async Task Segment_recipients_are_counted_and_previewed_over_the_tenants_stored_customers_and_orders()
    {
        var services = StartAsTenant();
        var (account, aliceOrder) = await SeedAudienceAsync(services);
        var segmentation = services.GetRequiredService<CampaignSegmentationService>();

        // The catalogue of segment definitions is expected to hold 13 entries.
        Assert.Equal(13, (await segmentation.ListSegmentsAsync()).Count);
        // Only Shop is listed, because Other is of tenant t2 and Closed is not active.
        Assert.Equal(["Shop"], (await segmentation.ListAccountsAsync()).Select(a => a.Name));
        // Three recipients: alice, bob and carol are active customers of t1, while erin is
        // inactive and dave belongs to t2.
        Assert.Equal(3, (await segmentation.CountAsync("all-active-contacts", account.Id)).RecipientCount);
        // A limit of 2 keeps the first two of those three, and the generated SQL is expected to
        // end with the same LIMIT.
        var preview = await segmentation.PreviewAsync("all-active-contacts", account.Id, 2);
        Assert.Equal(["alice@x.test", "bob@x.test"], preview.Contacts.Select(c => c.Email));
        // Name is expected to come from the first name, since the seeded customers have no last
        // name.
        Assert.Equal((2, "alice"), (preview.ReturnedCount, preview.Contacts[0].Name));
        Assert.EndsWith("LIMIT 2; -- read-only SELECT (BR-SEG-011)", preview.ExecutedSql);

        // Linking the account to alice's order and a guest's scopes its audience to the customers of its orders.
        account.Orders = [aliceOrder.Id, (await services.GetRequiredService<IOrderRepository>().CreateAsync(new Order())).Id];
        // The linked orders must be stored, not just set on the local object, for the next preview
        // and count to see them.
        await services.GetRequiredService<IMerchantRepository>().UpdateAsync(account);
        Assert.Equal(["alice@x.test"], (await segmentation.PreviewAsync("all-active-contacts", account.Id)).Contacts.Select(c => c.Email));
        // The guest order has no customer, so it adds no recipient and the count drops from 3 to
        // 1.
        Assert.Equal(1, (await segmentation.CountAsync("all-active-contacts", account.Id)).RecipientCount);
    }

    /// <summary>
    /// The expected names trace from SeedAudienceAsync. Only alice has non-cancelled orders, two of
    /// them, so she is an orderer and a repeat buyer, and nobody is a one-time buyer. Bob's only
    /// order is cancelled, so he joins carol among those who signed up without ordering, while
    /// inactive erin never appears. Alice's latest order is 100 days old, which passes the 60-day
    /// rule but not the 180-day one, even though her older order is 200 days old.
    /// </summary>
    [Theory]
    [InlineData("ordered", "alice")]
    [InlineData("repeat-buyers", "alice")]
    [InlineData("one-time-buyers", "")]
    [InlineData("signed-up-not-ordered", "bob carol")]
    [InlineData("zero-order-value", "bob")]
    [InlineData("last-ordered-60-plus", "alice")]
    [InlineData("last-ordered-180-plus", "")]
    [InlineData("at-risk-repeat-buyers", "alice")]
    [InlineData("new-customers-30-days", "")]
    public async Task Each_segment_rule_picks_its_customers(string segment, string expected)
    {
        var services = StartAsTenant();
        var (account, _) = await SeedAudienceAsync(services);

        var preview = await services.GetRequiredService<CampaignSegmentationService>().PreviewAsync(segment, account.Id);

        // Names are joined with spaces, so an empty expectation means the preview returned no
        // contacts.
        Assert.Equal(expected, string.Join(' ', preview.Contacts.Select(c => c.FirstName)));
    }

    [Theory]
    [InlineData("no-such-segment", null, 404, "SEGMENT_NOT_FOUND")]
    [InlineData("ordered", "Other", 403, "TENANT_MISMATCH")]
    [InlineData("ordered", "Closed", 404, "ACCOUNT_NOT_FOUND")]
    public async Task A_segment_or_account_out_of_reach_is_refused(string segment, string? accountName, int status, string code)
    {
        var services = StartAsTenant();
        var (account, _) = await SeedAudienceAsync(services);
        // A null name targets the caller's own account. Otherwise the account is looked up by name
        // on the first page of ten, and Single fails the test unless exactly one merchant matches.
        var accountId = accountName == null ? account.Id.ToString()
            : (await services.GetRequiredService<IMerchantRepository>().ListAsync(1, 10, accountName, null)).Single().Id.ToString();

        // CountAsync is expected to throw. The status and error codes tell an unknown segment
        // (404) apart from an account of another tenant (403) and a closed account (404).
        var error = await Assert.ThrowsAsync<TorroZoException>(() => services.GetRequiredService<CampaignSegmentationService>().CountAsync(segment, accountId));

        Assert.Equal((status, code), (error.StatusCode, error.ErrorCode));
    }

    private static Promotion NewPromotion(string code, Action<Promotion>? change = null)
    {
        // Defaults: valid from a day ago to a day ahead, 15 percent off with a discount cap of 40
        // and a minimum order of 50, owned by Merchant.
        var promotion = new Promotion
        {
            OwnerMerchantId = Merchant, Code = code, StartDate = DateTime.UtcNow.AddDays(-1), EndDate = DateTime.UtcNow.AddDays(1),
            DiscountType = PromotionDiscountType.Percentage, DiscountValue = 15, MaxDiscountAmount = 40, MinimumAmount = 50
        };
        // Runs after the defaults are set, so the callback overrides any of them.
        change?.Invoke(promotion);
        return promotion;
    }

    [Fact]
    public async Task Promotions_are_managed_validated_against_a_cart_and_their_usage_recorded_and_analysed()
    {
        var promotions = PlatformTestHost.Start().GetRequiredService<PromotionService>();
        // SPRING allows one use per customer; LATER starts in an hour, so it exists but is not yet
        // active.
        var spring = await promotions.CreatePromotionAsync(NewPromotion("SPRING", p => p.MaxUsesPerCustomer = 1), User);
        var later = await promotions.CreatePromotionAsync(NewPromotion("LATER", p => p.StartDate = DateTime.UtcNow.AddHours(1)), User);
        // Codes are expected to be unique regardless of case: spring clashes with SPRING and
        // creation throws.
        await Assert.ThrowsAsync<ArgumentException>(() => promotions.CreatePromotionAsync(NewPromotion("spring"), User));

        Assert.Equal(2, (await promotions.GetPromotionsByMerchantAsync(Merchant)).TotalCount);
        Assert.Equal(["SPRING"], (await promotions.GetActivePromotionsAsync(Merchant)).Select(p => p.Code));
        // The replacement object copies LATER's id and its original start. Without the copied
        // StartDate it would take NewPromotion's start of a day ago and become active.
        await promotions.UpdatePromotionAsync(NewPromotion("LATER", p => (p.Id, p.StartDate, p.Category) = (later.Id, later.StartDate, "seasonal")), User);
        // Both promotions are listed after the update, LATER first, and the category filter on the
        // next line finds only LATER.
        Assert.Equal(["LATER", "SPRING"], (await promotions.GetPromotionsByMerchantAsync(Merchant)).Items.Select(p => p.Code));
        Assert.Equal(["LATER"], (await promotions.GetPromotionsByMerchantAsync(Merchant, category: "seasonal")).Items.Select(p => p.Code));

        var customer = DbObjectId.NewId();
        // Lookup ignores case. On a cart of 200, 15 percent is 30, which is under the cap of 40,
        // and the cart is above the minimum of 50, so 30 is granted.
        var valid = await promotions.ValidatePromotionCodeAsync("spring", Merchant, 200, customer);
        Assert.Equal((true, 30m), (valid.IsValid, valid.DiscountAmount));
        // On a cart of 1000, 15 percent is 150, which the cap cuts to 40.
        Assert.Equal(40m, (await promotions.ValidatePromotionCodeAsync("SPRING", Merchant, 1000)).DiscountAmount);

        // Records one use by this customer with a discount of 30 on an order of 200; the analytics
        // assertion reads these figures back.
        await promotions.RecordPromotionUsageAsync(spring.Id, customer, Merchant, 30, 200);
        Assert.Equal(1, (await promotions.GetPromotionByIdAsync(spring.Id, Merchant))!.CurrentUses);
        // With MaxUsesPerCustomer at 1, the recorded use makes this customer's next validation
        // fail with the per-customer message.
        Assert.Equal("You have reached the usage limit for this promotion",
            (await promotions.ValidatePromotionCodeAsync("SPRING", Merchant, 200, customer)).Message);
        var analytics = (await promotions.GetPromotionAnalyticsAsync(spring.Id, Merchant))!;
        Assert.Equal((1, 1, 30m, 200m), (analytics.TotalUses, analytics.UniqueCustomers, analytics.TotalDiscountAmount, analytics.TotalOrderValue));

        Assert.True(await promotions.DeletePromotionAsync(later.Id, Merchant));
        Assert.Null(await promotions.GetPromotionByIdAsync(later.Id, Merchant));
    }

    [Theory]
    [InlineData("unknown", "Promotion code not found")]
    [InlineData("inactive", "Promotion code is not active")]
    [InlineData("not-started", "Promotion has not started yet")]
    [InlineData("expired", "Promotion has expired")]
    [InlineData("used-up", "Promotion usage limit reached")]
    [InlineData("minimum", "Minimum order amount")]
    [InlineData("login", "Promotion requires customer login")]
    [InlineData("excluded", "Some items in your cart are excluded from this promotion")]
    public async Task A_promotion_code_that_breaks_a_rule_is_refused(string rule, string message)
    {
        var promotions = PlatformTestHost.Start().GetRequiredService<PromotionService>();
        var product = DbObjectId.NewId();
        // Each case gets its own host and a promotion whose code is the rule name. IsActive and
        // RequiresAuthentication are set in every case, so only the rule under test is broken.
        await promotions.CreatePromotionAsync(NewPromotion(rule, p =>
        {
            p.IsActive = rule != "inactive";
            if (rule == "not-started") p.StartDate = DateTime.UtcNow.AddHours(1);
            if (rule == "expired") p.EndDate = DateTime.UtcNow.AddHours(-1);
            if (rule == "used-up") (p.MaxUses, p.CurrentUses) = (3, 3);
            if (rule == "minimum") p.MinimumAmount = 100;
            p.RequiresAuthentication = rule == "login";
            if (rule == "excluded") p.ExcludedProductIds = [product];
        }), User);

        // A cart of 60 passes the default minimum of 50 but not the raised minimum of 100. The
        // unknown case asks for a code that was never created, the login case passes no customer,
        // and the cart holds the one product the excluded case bars.
        var result = await promotions.ValidatePromotionCodeAsync(rule == "unknown" ? "other" : rule, Merchant, 60,
            rule == "login" ? null : DbObjectId.NewId(), [product]);

        Assert.False(result.IsValid);
        // Only the start of the message is checked, so a message may carry more detail after it.
        Assert.StartsWith(message, result.Message);
    }
}
