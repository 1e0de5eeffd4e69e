/*
 * Tests PriceListService: creating, normalising, listing, updating and deleting price lists,
 * refusing invalid lists and auditing the refusal, and assigning lists to customers or groups to
 * resolve unit prices. The List helper gives every list it builds the currency " usd ". Creating a
 * list through the service trims and upper-cases this to "USD", and price resolution later matches
 * on that value. Price resolution falls back in order: a customer's own list, then its group's
 * list, then the product's own Price. Each test uses a fresh service provider.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Biz.Customers;
using TorroZo.Biz.Pricing;
using TorroZo.Biz.Products;
using TorroZo.Data.Platform;
using TorroZo.Data.Platform.Audit;
using TorroZo.Services.Platform.Biz.Pricing;

namespace Platform.Tests;

public class PricingTests
{
    /// <summary>
    /// Entries carry only a product id and a price, so a list can cover any subset of products.
    /// </summary>
    private static PriceList List(string name, params (DbObjectId Product, decimal Price)[] entries) => new()
    {
        Name = name, Currency = " usd ", Entries = entries.Select(e => new PriceListEntry { ProductId = e.Product, Price = e.Price }).ToList()
    };

    [Fact]
    public async Task Price_lists_are_created_normalised_listed_updated_and_deleted()
    {
        var prices = PlatformTestHost.Start().GetRequiredService<PriceListService>();
        // The padded name is stored trimmed, and a new list starts at version 1.
        var created = await prices.CreateAsync(List(" Trade ", (DbObjectId.NewId(), 5)));
        await prices.CreateAsync(List("Retail"));

        var list = created.PriceList!;
        Assert.True(created.Success);
        Assert.Equal(("Trade", "USD", 1), (list.Name, list.Currency, list.Version));
        // The lower-case search still finds "Trade", so name matching ignores case.
        Assert.Equal(["Trade"], (await prices.ListAsync(search: "tra")).Select(p => p.Name));
        list.IsActive = false;
        Assert.True((await prices.UpdateAsync(list)).Success);
        Assert.Equal(1, await prices.CountAsync(isActive: false));
        Assert.True((await prices.DeleteAsync(list.Id.ToString())).Success);
        // Once the list is deleted, a second delete and an update both report not found instead of
        // throwing.
        Assert.True((await prices.DeleteAsync(list.Id.ToString())).IsNotFound);
        Assert.True((await prices.UpdateAsync(list)).IsNotFound);
    }

    /// <summary>
    /// Each row breaks one rule. StartsWith lets the actual message carry more detail after the
    /// expected prefix.
    /// </summary>
    [Theory]
    [InlineData("", "USD", 0, 5, false, "Price list name is required")]
    [InlineData("Trade", " ", 0, 5, false, "Currency is required")]
    [InlineData("Trade", "USD", -1, 5, false, "Order minimums must not be negative")]
    [InlineData("Trade", "USD", 0, 0, false, "Price list entry prices must be greater than 0")]
    [InlineData("Trade", "USD", 0, 5, true, "A price list cannot contain more than one entry")]
    public async Task An_invalid_price_list_is_refused_and_audited(string name, string currency, decimal minimum, decimal price,
        bool duplicate, string error)
    {
        var services = PlatformTestHost.Start();
        var product = DbObjectId.NewId();
        var entries = new List<PriceListEntry> { new() { ProductId = product, Price = price } };
        if (duplicate)
            entries.Add(new PriceListEntry { ProductId = product, Price = price });

        var result = await services.GetRequiredService<PriceListService>().CreateAsync(
            new PriceList { Name = name, Currency = currency, FirstOrderMinimum = minimum, Entries = entries });

        Assert.StartsWith(error, result.Error);
        // A refused list leaves nothing stored.
        Assert.Empty(await services.GetRequiredService<IPriceListRepository>().ListAsync(1, 10, null, null));
        // Exactly one audit entry is written for the failed create, with Success false.
        var audit = Assert.Single(await services.GetRequiredService<PlatformDb>().GetQuery<TorroZo.Common.Platform.Biz.Audit.AuditLog>().ToListAsync());
        Assert.Equal(("PriceListCreate", false), (audit.EventType, audit.Success));
    }

    [Fact]
    public async Task A_customer_pays_its_own_list_price_else_its_groups_else_the_list_price()
    {
        var services = PlatformTestHost.Start();
        var prices = services.GetRequiredService<PriceListService>();
        var customers = services.GetRequiredService<ICustomerRepository>();
        var shirt = new Product { Id = DbObjectId.NewId(), Price = 30 };
        var hat = new Product { Id = DbObjectId.NewId(), Price = 12 };
        // Both customers are in the same group. Only the first one also gets a list of its own.
        var own = await customers.CreateAsync(new Customer { CustomerGroupId = "wholesale" });
        var member = await customers.CreateAsync(new Customer { CustomerGroupId = "wholesale" });
        var ownList = (await prices.CreateAsync(List("Own", (shirt.Id, 20)))).PriceList!;
        var groupList = (await prices.CreateAsync(List("Group", (shirt.Id, 25), (hat.Id, 10)))).PriceList!;

        // An assignment needs exactly one target: giving neither a customer nor a group fails, and
        // so does giving both.
        Assert.False((await prices.AssignAsync(new PriceListAssignment { PriceListId = ownList.Id })).Success);
        Assert.False((await prices.AssignAsync(new PriceListAssignment { PriceListId = ownList.Id, CustomerId = "a", CustomerGroupId = "b" })).Success);
        Assert.Equal("Price list not found", (await prices.AssignAsync(new PriceListAssignment { PriceListId = DbObjectId.NewId(), CustomerId = "a" })).Error);
        var assigned = await prices.AssignAsync(new PriceListAssignment { PriceListId = ownList.Id, CustomerId = own.Id });
        await prices.AssignAsync(new PriceListAssignment { PriceListId = groupList.Id, CustomerGroupId = "wholesale" });

        // Resolves a quantity of 2, so each line total is twice the unit price.
        async Task<(decimal, decimal, PriceSource)> Price(Product product, string customer, string currency = "USD")
        {
            var resolved = await prices.ResolvePriceAsync(product, 2, customer, currency);
            return (resolved.UnitPrice, resolved.LineTotal, resolved.Source);
        }
        // The customer's own list gives 20, times 2 is 40.
        Assert.Equal((20m, 40m, PriceSource.CustomerPriceList), await Price(shirt, own.Id));
        // The hat is missing from the customer's own list, so resolution falls back to the group
        // list's 10.
        Assert.Equal((10m, 20m, PriceSource.GroupPriceList), await Price(hat, own.Id));
        Assert.Equal((25m, 50m, PriceSource.GroupPriceList), await Price(shirt, member.Id));
        // No assigned list is in EUR, so the product's own 30 applies.
        Assert.Equal((30m, 60m, PriceSource.ListPrice), await Price(shirt, member.Id, "EUR"));
        // An empty customer id also falls back to the product price.
        Assert.Equal((30m, 60m, PriceSource.ListPrice), await Price(shirt, ""));
        Assert.Equal("Own", (await prices.GetApplicablePriceListAsync(own.Id))!.Name);
        Assert.Equal(2, (await prices.ListAssignmentsAsync()).Count);

        Assert.True(await prices.UnassignAsync(assigned.Assignment.Id.ToString()));
        // Without its own assignment, the customer gets the group price of 25.
        Assert.Equal((25m, 50m, PriceSource.GroupPriceList), await Price(shirt, own.Id));
        ownList.IsActive = false;
        await prices.UpdateAsync(ownList);
        // Once a list is inactive, it can no longer be assigned.
        Assert.Equal("Cannot assign an inactive price list",
            (await prices.AssignAsync(new PriceListAssignment { PriceListId = ownList.Id, CustomerId = own.Id })).Error);
    }
}
