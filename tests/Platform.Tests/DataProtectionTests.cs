/*
 * Tests the data-subject request service against a seeded shop, and also checks tenant
 * entitlements. ShopAsync writes one merchant, a staff contact with a credential, a second
 * credential for a contact that does not exist, and two customers. Each customer has a matching
 * contact, order, subscription and payment. Insert writes straight into the collections without
 * going through any service. Requests are all owned by the shop's merchant, and after each call
 * the tests query the collections to see what was exported, anonymised or deleted.
 * EntitlementTests creates a tenant on a plan, adds users tied to it, and weighs requests against
 * the starter tier's user limit.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Biz.Billing;
using TorroZo.Biz.Customers;
using TorroZo.Biz.Tenant;
using TorroZo.Biz.Users;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.Biz.Subscriptions;
using TorroZo.Common.Platform.Payments;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform;
using TorroZo.Services.Platform.Biz.Billing;
using TorroZo.Services.Platform.Security;

namespace Platform.Tests;

public class DataProtectionTests
{
    /// <summary>
    /// The record keeps the provider and the database so tests can call services and then inspect
    /// collections on the same host.
    /// </summary>
    private sealed record Shop(IServiceProvider Services, PlatformDb Db, DbObjectId Merchant, DbObjectId Ann, DbObjectId Bob);

    /// <summary>A merchant with a staff contact and two customers, Ann and Bob, each with an order, a subscription and a payment.</summary>
    private static async Task<Shop> ShopAsync()
    {
        var services = PlatformTestHost.Start();
        var db = services.GetRequiredService<PlatformDb>();
        var merchant = new Merchant { Id = DbObjectId.NewId() };
        Insert(db, merchant);
        var staff = new Contact { Id = DbObjectId.NewId(), PrimaryEmail = "owner@shop.example", FirstName = "Olive", LastName = "Owner", OwnerMerchantId = merchant.Id, AssociatedMerchantId = merchant.Id };
        Insert(db, staff);
        Insert(db, new AuthCredentials { Id = DbObjectId.NewId(), ContactId = staff.Id });
        // This credential points at a contact id that was never inserted. After the forced
        // merchant erasure, one of the two credentials is expected to remain.
        Insert(db, new AuthCredentials { Id = DbObjectId.NewId(), ContactId = DbObjectId.NewId() });
        var ids = new List<DbObjectId>();
        foreach (var email in new[] { "ann@mail.example", "bob@mail.example" })
        {
            // FirstName is the first three letters of the email, and the matching contact below
            // gets the same values. Phone is set so that its anonymisation can be checked.
            var customer = new Customer { Id = DbObjectId.NewId(), Email = email, FirstName = email[..3], Phone = "0700 900 000" };
            Insert(db, customer);
            // The contact shares the customer's email and first name. The erasure test counts
            // contacts by those two fields to prove they were changed too.
            Insert(db, new Contact { Id = DbObjectId.NewId(), PrimaryEmail = email, FirstName = email[..3], OwnerMerchantId = merchant.Id, AssociatedMerchantId = merchant.Id });
            Insert(db, new SalesOrder { Id = DbObjectId.NewId(), CustomerId = customer.Id, OwnerMerchantId = merchant.Id });
            Insert(db, new Subscription { Id = DbObjectId.NewId(), CustomerId = customer.Id, OwnerMerchantId = merchant.Id });
            Insert(db, new PaymentTransaction { Id = DbObjectId.NewId(), CustomerId = customer.Id, OwnerMerchantId = merchant.Id });
            ids.Add(customer.Id);
        }
        return new Shop(services, db, merchant.Id, ids[0], ids[1]);
    }

    /// <summary>
    /// This is internal so EntitlementTests can reuse it. It blocks on the insert, which lets the
    /// synchronous seeding loops call it.
    /// </summary>
    internal static void Insert<T>(PlatformDb db, T document) where T : class
        => db.GetCollection<T>().InsertOneAsync(document).GetAwaiter().GetResult();

    private static DataSubjectRequest Request(Shop shop, string type, DataSubjectType subject, DbObjectId id)
        => new() { RequestType = type, SubjectType = subject, SubjectId = id, OwnerMerchantId = shop.Merchant, LegalBasis = "Art. 17" };

    [Fact]
    public async Task A_customers_access_request_exports_that_customers_data_and_is_recorded()
    {
        var shop = await ShopAsync();

        var result = await shop.Services.GetRequiredService<DataProtectionComplianceService>()
            .ProcessDataSubjectRequestAsync(Request(shop, "access", DataSubjectType.Customer, shop.Ann));

        // The export is JSON with a personalData object. In it, "contacts" is a single object,
        // while orders, payments and subscriptions are arrays.
        var data = JsonDocument.Parse(result.ExportData!).RootElement.GetProperty("personalData");
        Assert.Equal("ann@mail.example", data.GetProperty("customer").GetProperty("email").GetString());
        Assert.Equal("ann@mail.example", data.GetProperty("contacts").GetProperty("primaryEmail").GetString());
        // Each customer has one order, and only the requested customer's order appears.
        Assert.Equal(shop.Ann.ToString(), data.GetProperty("orders").EnumerateArray().Single().GetProperty("customerId").GetString());
        Assert.Single(data.GetProperty("paymentTransactions").EnumerateArray());
        Assert.Single(data.GetProperty("subscriptions").EnumerateArray());
        // One request writes exactly one audit entry. An access request is logged as ViewData, and
        // the entry carries the subject customer id.
        var log = (await shop.Db.GetQuery<DataProtectionAuditLog>().ToListAsync()).Single();
        Assert.Equal((DataProtectionAction.ViewData, DataProtectionRequestStatus.Completed, shop.Ann), (log.Action, log.Status, log.SubjectCustomerId!.Value));
    }

    [Fact]
    public async Task Erasure_anonymises_by_default_and_hard_deletes_only_the_subjects_records_when_forced()
    {
        var shop = await ShopAsync();
        var service = shop.Services.GetRequiredService<DataProtectionComplianceService>();

        // With no force flag, erasure anonymises. Email, first name and phone each become
        // "anonymized-" followed by the customer id.
        var anonymised = await service.ProcessDataSubjectRequestAsync(Request(shop, "erasure", DataSubjectType.Customer, shop.Bob));
        var bob = await shop.Db.GetQuery<Customer>().Where(c => c.Id == shop.Bob).FetchAsync();
        Assert.Equal(("anonymization", $"anonymized-{shop.Bob}", $"anonymized-{shop.Bob}", $"anonymized-{shop.Bob}"), (anonymised.Method, bob!.Email, bob.FirstName, bob.Phone));
        // The contact that matched this customer's email and first name is changed as well, so
        // neither old value is found.
        Assert.Equal(0L, await shop.Db.Contacts.Where(c => c.PrimaryEmail == "bob@mail.example" || c.FirstName == "bob").CountAsync());
        Assert.Equal("5 → 0", anonymised.RiskReduction);

        var erase = Request(shop, "erasure", DataSubjectType.Customer, shop.Ann);
        // The metadata value "true" switches erasure from anonymisation to hard deletion.
        erase.Metadata["force_hard_deletion"] = "true";
        var deleted = await service.ProcessDataSubjectRequestAsync(erase);

        // The collections are listed in the order they were processed. Five records are deleted:
        // one contact, customer, order, payment and subscription, matching what ShopAsync seeded
        // for one customer.
        Assert.Equal(["core_contacts", "biz_customers", "biz_sales_orders", "payments_transactions", "biz_subscriptions"], deleted.ProcessedCollections);
        Assert.Equal(5, deleted.Metadata["deleted_records"]);
        // Two contacts remain, the staff contact and the anonymised one. One order, subscription
        // and payment remain, all belonging to the anonymised customer.
        Assert.Equal((2, 1, 1, 1), (await shop.Db.Contacts.CountAsync(), await shop.Db.SalesOrders.CountAsync(),
            await shop.Db.Subscriptions.CountAsync(), await shop.Db.PaymentTransactions.CountAsync()));

        // Erasing the merchant without force anonymises every remaining contact with its own
        // contact id, the staff contact included.
        Assert.Equal("3 → 0", (await service.ProcessDataSubjectRequestAsync(Request(shop, "erasure", DataSubjectType.Merchant, shop.Merchant))).RiskReduction);
        Assert.All(await shop.Db.Contacts.ToListAsync(), c => Assert.Equal(($"anonymized-{c.Id}", $"anonymized-{c.Id}"), (c.PrimaryEmail, c.FirstName)));
        var merchant = Request(shop, "erasure", DataSubjectType.Merchant, shop.Merchant);
        merchant.Metadata["force_hard_deletion"] = "true";
        await service.ProcessDataSubjectRequestAsync(merchant);
        // A forced merchant erasure removes the merchant and every contact, while one of the two
        // credentials survives.
        Assert.Equal((0L, 0L, 1L), (await shop.Db.Merchants.CountAsync(), await shop.Db.Contacts.CountAsync(), await shop.Db.AuthCredentials.CountAsync()));
    }

    [Fact]
    public async Task The_compliance_report_counts_requests_by_type_and_failures()
    {
        var shop = await ShopAsync();
        var service = shop.Services.GetRequiredService<DataProtectionComplianceService>();
        await service.ProcessDataSubjectRequestAsync(Request(shop, "access", DataSubjectType.Customer, shop.Ann));
        await service.ProcessDataSubjectRequestAsync(Request(shop, "portability", DataSubjectType.Merchant, shop.Merchant));
        // The unsupported "export" type throws, yet the report below still counts it as a request.
        await Assert.ThrowsAsync<NotSupportedException>(() => service.ProcessDataSubjectRequestAsync(Request(shop, "export", DataSubjectType.Customer, shop.Ann)));

        // The window of one hour on each side covers the requests just made.
        var report = await service.GenerateComplianceReportAsync(shop.Merchant, DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1));

        // There are three requests in all. Access and portability are both counted as ViewData,
        // giving 2. The score is 2 successes out of 3 times 100, about 66.667, compared to three
        // decimals.
        Assert.Equal(3, report.TotalRequests);
        Assert.Equal(2, report.RequestsByType[DataProtectionAction.ViewData]);
        Assert.Equal(200.0 / 3, report.ComplianceScore, 3);
        Assert.Equal(["Review 1 failed GDPR requests and implement fixes"], report.Recommendations);
    }
}

public class EntitlementTests
{
    /// <summary>
    /// Returns the service, the tenant id as a string and the provider, so tests can resolve other
    /// services on the same host.
    /// </summary>
    private static async Task<(ITenantEntitlementService Service, string TenantId, IServiceProvider Services)> TenantAsync(string plan, int users)
    {
        var services = PlatformTestHost.Start();
        var tenant = await services.GetRequiredService<TorroZo.Data.Platform.ITenantRepository>().CreateAsync(new Tenant { Name = "Shop", Plan = plan });
        var db = services.GetRequiredService<PlatformDb>();
        for (var i = 0; i < users; i++)
            DataProtectionTests.Insert(db, new User { Id = DbObjectId.NewId(), Username = $"u{i}", Region = tenant.Id.ToString() });
        return (services.GetRequiredService<ITenantEntitlementService>(), tenant.Id.ToString(), services);
    }

    /// <summary>
    /// The starter limit is 3 users. With 2 users, requesting 1 is allowed with no overage.
    /// Requesting 2 gives 4, one unit over, charged at 5 GBP and still allowed. Requesting 3 gives
    /// 5, two units over, charged at 10 GBP and denied. With 4 users, requesting 1 is also two over
    /// and denied, but raises no spend alert. Requesting 0 raises no hard warning.
    /// </summary>
    [Theory]
    [InlineData(2, 1, EntitlementState.Allowed, 0, 0, true, false)]
    [InlineData(2, 2, EntitlementState.Allowed, 1, 5, true, true)]
    [InlineData(2, 3, EntitlementState.Denied, 2, 10, true, true)]
    [InlineData(2, 0, EntitlementState.Allowed, 0, 0, false, false)]
    [InlineData(4, 1, EntitlementState.Denied, 2, 10, true, false)]
    public async Task Requests_are_weighed_against_the_tiers_allowance_and_the_hard_cap(
        int users, int requested, EntitlementState state, int overageUnits, int overageGbp, bool hardWarning, bool spendAlert)
    {
        var (service, tenantId, _) = await TenantAsync("starter", users);

        var result = await service.CheckAsync(tenantId, EntitlementKind.Users, requested);

        Assert.Equal((state, "starter", 3m, (decimal)users, (decimal)overageUnits, (decimal)overageGbp, hardWarning, spendAlert),
            (result.State, result.TierName, result.Limit, result.CurrentUsage, result.OverageUnits, result.OverageAmountGbp, result.HardWarning, result.SpendAlert));
        // Remaining is 3 minus users minus requested, floored at zero. For example, 2 users and 0
        // requested gives 1, and 2 users and 2 requested gives 0.
        Assert.Equal(Math.Max(0, 3 - users - requested), result.Remaining);
    }

    [Fact]
    public async Task Unresolvable_entitlements_are_unknown_and_bad_input_throws()
    {
        var (service, tenantId, services) = await TenantAsync("starter", users: 0);
        // This tenant is on a plan with no configured tier. The check answers with a reason naming
        // the plan rather than throwing.
        var unplanned = (await services.GetRequiredService<TorroZo.Data.Platform.ITenantRepository>().CreateAsync(new Tenant { Plan = "enterprise" })).Id.ToString();

        Assert.True((await service.CheckAsync(DbObjectId.NewId().ToString(), EntitlementKind.Users, 1)).IsUnknown);
        // A malformed tenant id gives an unknown result instead of an exception, as an id for no
        // tenant does.
        Assert.True((await service.CheckAsync("short-id", EntitlementKind.Users, 1)).IsUnknown);
        Assert.Contains("'enterprise' is not configured", (await service.CheckAsync(unplanned, EntitlementKind.Users, 1)).Reason);
        Assert.Equal("starter", (await service.CheckAsync(tenantId, EntitlementKind.ApiCalls, 1)).TierName);
        // For ApiCalls the tier is still resolved and named, but the result is unknown.
        Assert.True((await service.CheckAsync(tenantId, EntitlementKind.ApiCalls, 1)).IsUnknown);
        // A blank tenant id and a negative amount are refused outright, unlike ids that simply
        // cannot be resolved.
        await Assert.ThrowsAsync<ArgumentException>(() => service.CheckAsync(" ", EntitlementKind.Users, 1));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.CheckAsync(tenantId, EntitlementKind.Users, -1));

        var plans = services.GetRequiredService<ITenantTierResolver>();
        Assert.Equal("starter", await plans.GetPlanAsync(tenantId));
        // The resolver returns the plan name, or null when no tenant has that id.
        Assert.Null(await plans.GetPlanAsync(DbObjectId.NewId().ToString()));
    }
}
