/*
 * Exercises four business services, each on a fresh test host: enhanced sales channels,
 * per-channel stock allocations, OeSterling accounts with usage events, and shipping providers
 * with merchant-specific rates. Each test creates a few records and checks that a duplicate
 * differing only in letter case is refused with InvalidOperationException. It then drives the
 * service's queries and arithmetic, which the comments below trace with the test's own numbers.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Biz.OmniChannel;
using TorroZo.Services.Platform.Biz.OmniChannel;

namespace Platform.Tests;

public class OmniChannelBizTests
{
    [Fact]
    public async Task Enhanced_channels_have_unique_names_and_are_listed_counted_totalled_updated_and_deleted()
    {
        var channels = PlatformTestHost.Start().GetRequiredService<EnhancedSalesChannelService>();
        var shop = (await channels.CreateAsync(new EnhancedSalesChannel { Name = "Shop", Type = SalesChannelType.Online, TotalRevenue = 40 }))!;
        await channels.CreateAsync(new EnhancedSalesChannel { Name = "Market", Type = SalesChannelType.Marketplace, TotalRevenue = 60, IsActive = false });
        // Names are unique regardless of case, so SHOP collides with Shop.
        await Assert.ThrowsAsync<InvalidOperationException>(() => channels.CreateAsync(new EnhancedSalesChannel { Name = "SHOP" }));

        Assert.Equal(["Market"], (await channels.ListAsync(type: SalesChannelType.Marketplace)).Select(c => c.Name));
        // Both the count and the revenue include the inactive Market: 40 + 60 = 100.
        Assert.Equal((2, 100m), (await channels.GetTotalChannelCount(), await channels.GetTotalRevenue()));
        // Only Shop is listed, because Market was created with IsActive false.
        Assert.Equal(["Shop"], (await channels.GetActiveChannels()).Select(c => c.Name));
        shop.Name = "Web shop";
        Assert.True(await channels.UpdateAsync(shop));
        Assert.Equal("Web shop", (await channels.GetByIdAsync(shop.Id))!.Name);
        // After the deletion only Market is still counted.
        Assert.True(await channels.DeleteAsync(shop.Id));
        Assert.Equal(1, await channels.GetTotalChannelCount());
    }

    [Fact]
    public async Task Channel_stock_is_reserved_from_what_is_available_released_and_listed_when_low()
    {
        var allocations = PlatformTestHost.Start().GetRequiredService<SalesChannelStockAllocationService>();
        await allocations.CreateAsync(new SalesChannelStockAllocation { ChannelName = "web", ProductSku = "SKU-1", AllocatedQuantity = 30 });
        await allocations.CreateAsync(new SalesChannelStockAllocation { ChannelName = "web", ProductSku = "SKU-2", AllocatedQuantity = 5 });
        // A second allocation for the same channel and SKU is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            allocations.CreateAsync(new SalesChannelStockAllocation { ChannelName = "web", ProductSku = "SKU-1", AllocatedQuantity = 1 }));

        // Reserving 25 of 30 leaves 5. The next request for 6 therefore fails, as does a
        // reservation on a channel with no allocation for the SKU.
        Assert.True(await allocations.ReserveStock("web", "SKU-1", 25));
        Assert.False(await allocations.ReserveStock("web", "SKU-1", 6));
        Assert.False(await allocations.ReserveStock("shop", "SKU-1", 1));
        Assert.Equal(5, await allocations.GetAvailableQuantity("web", "SKU-1"));
        // Both SKUs have exactly 5 available, so the threshold of 5 is expected to include
        // equality.
        Assert.Equal(["SKU-1", "SKU-2"], (await allocations.GetLowStockAllocations(5)).Select(a => a.ProductSku));
        // Only 25 are reserved, so releasing 26 fails. Releasing 10 leaves 15 reserved, and 30 −
        // 15 = 15 available.
        Assert.False(await allocations.ReleaseStock("web", "SKU-1", 26));
        Assert.True(await allocations.ReleaseStock("web", "SKU-1", 10));
        Assert.Equal(15, await allocations.GetAvailableQuantity("web", "SKU-1"));
        // An unknown SKU reports zero rather than throwing.
        Assert.Equal(0, await allocations.GetAvailableQuantity("web", "SKU-3"));
    }

    [Fact]
    public async Task Wallets_are_credited_and_withdrawn_within_their_balance_and_usage_is_totalled_without_reversed_events()
    {
        var services = PlatformTestHost.Start();
        var accounts = services.GetRequiredService<OeSterlingAccountService>();
        var usage = services.GetRequiredService<OeSterlingUsageEventService>();
        var account = (await accounts.CreateAsync(new OeSterlingAccount { OwnerId = "m1", OwnerType = "merchant", AccountNumber = "OE-1" }))!;
        await accounts.CreateAsync(new OeSterlingAccount { OwnerId = "c1", OwnerType = "customer", AccountNumber = "OE-2" });
        // Account numbers are unique ignoring case.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            accounts.CreateAsync(new OeSterlingAccount { OwnerId = "m2", OwnerType = "merchant", AccountNumber = "oe-1" }));

        Assert.True(await accounts.AddToWallet(account.Id, "main", 30));
        Assert.True(await accounts.AddToWallet(account.Id, "bonus", 5));
        // Wallets are kept apart: bonus holds only 5, so withdrawing 6 fails even though main
        // holds more. Main ends at 30 − 10 = 20, giving 20 + 5 = 25.
        Assert.False(await accounts.WithdrawFromWallet(account.Id, "bonus", 6));
        Assert.True(await accounts.WithdrawFromWallet(account.Id, "main", 10));
        // An unknown account returns false instead of throwing.
        Assert.False(await accounts.AddToWallet(DbObjectId.NewId(), "main", 1));
        // The total across accounts is also 25, because OE-2 holds nothing.
        Assert.Equal((25m, 25m), (await accounts.GetBalance(account.Id), await accounts.GetTotalBalance()));
        Assert.Equal(["OE-1"], (await accounts.GetAccountsByOwner("m1", "merchant")).Select(a => a.AccountNumber));

        await usage.CreateAsync(new OeSterlingUsageEvent { AccountId = account.Id, EventType = "api", Amount = 4, EventDate = DateTime.UtcNow.AddDays(-1) });
        await usage.CreateAsync(new OeSterlingUsageEvent { AccountId = account.Id, EventType = "storage", Amount = 6 });
        await usage.CreateAsync(new OeSterlingUsageEvent { AccountId = account.Id, EventType = "api", Amount = 9, IsReversed = true, EventDate = DateTime.UtcNow.AddDays(-2) });
        await usage.CreateAsync(new OeSterlingUsageEvent { AccountId = "other", EventType = "api", Amount = 1, EventDate = DateTime.UtcNow.AddDays(-3) });

        // The reversed 9 is left out of both totals: 4 + 6 = 10 for the account, plus the other
        // account's 1 gives 11.
        Assert.Equal((10m, 11m), (await usage.GetTotalSpent(account.Id), await usage.GetTotalSpentAllAccounts()));
        // Recent events come newest first: today's 6, then yesterday's 4.
        Assert.Equal([6m, 4m], (await usage.GetRecentEvents(account.Id, 2)).Select(e => e.Amount));
        // Listing by type still returns the reversed event.
        Assert.Equal([4m, 9m, 1m], (await usage.GetEventsByType("api")).Select(e => e.Amount));
        // A negative amount is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => usage.CreateAsync(new OeSterlingUsageEvent { AccountId = "a", EventType = "api", Amount = -1 }));
    }

    [Fact]
    public async Task Shipping_costs_come_from_a_providers_rate_card_or_a_merchants_custom_rate()
    {
        var services = PlatformTestHost.Start();
        var providers = services.GetRequiredService<ShippingProviderService>();
        var relationships = services.GetRequiredService<MerchantShippingProviderService>();
        var courier = await providers.CreateAsync(new ShippingProvider { Name = "Courier", SupportedCountries = ["GB", "FR"], BaseRate = 5, RatePerKg = 2.5m });
        await providers.CreateAsync(new ShippingProvider { Name = "Post", SupportedCountries = ["GB"], BaseRate = 3, RatePerKg = 1 });
        // Provider names are unique ignoring case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => providers.CreateAsync(new ShippingProvider { Name = "COURIER", SupportedCountries = ["DE"] }));

        Assert.Equal(["Courier"], (await providers.GetProvidersByCountry("FR")).Select(p => p.Name));
        // Cost is the base rate plus the rate per kg times the weight: 5 + 2.5 × 3 = 12.5.
        Assert.Equal(12.5m, await providers.CalculateShippingCost(courier.Id, 3, "FR"));
        // A country outside the provider's list is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => providers.CalculateShippingCost(courier.Id, 3, "US"));

        await relationships.CreateAsync(new MerchantShippingProvider { MerchantName = "Acme", ProviderName = "Courier", CustomRate = 2.5m });
        // The merchant and provider pair is unique ignoring the case of the provider name.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            relationships.CreateAsync(new MerchantShippingProvider { MerchantName = "Acme", ProviderName = "courier", CustomRate = 1 }));
        // The custom rate replaces the provider's card: 2.5 × 4.2 = 10.5, with the provider
        // matched regardless of case.
        Assert.Equal(10.5m, await relationships.CalculateShippingCost("Acme", "COURIER", 4.2m));
        // With no Acme to Post relationship, the cost is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => relationships.CalculateShippingCost("Acme", "Post", 1));
    }
}
