/*
 * Tests the interface-based omni-channel services on fresh test hosts. Sales channel calls take a
 * RequestContext. One carrying a MerchantId confines reads, totals and writes to that merchant and
 * throws UnauthorizedAccessException for anything else. One without a merchant sees every channel.
 * Stock allocations are filtered, sorted, optimised, restocked and deleted, and OeSterling billing
 * accounts are funded, charged for recorded usage and billed in a batch, with each expected figure
 * traced below.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Common.Exceptions;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Common.Security;
using TorroZo.Data.Platform.OmniChannel;
using TorroZo.Services.Platform.OmniChannel;

namespace Platform.Tests;

public class OmniChannelTests
{
    [Fact]
    public async Task Sales_channels_are_kept_to_the_callers_merchant_listed_totalled_grouped_synchronised_and_deleted()
    {
        var services = PlatformTestHost.Start();
        var channels = services.GetRequiredService<ISalesChannelService>();
        var repository = services.GetRequiredService<ISalesChannelRepository>();
        var (merchant, other) = (DbObjectId.NewId(), DbObjectId.NewId());
        // The scoped context stands for a caller tied to one merchant; the empty one is unscoped.
        var scoped = new RequestContext { MerchantId = merchant };
        var admin = new RequestContext();
        // Creates a channel through the service, then writes its revenue through the repository so
        // the totals below have fixed inputs. Marketplace channels are given a feed platform,
        // because creating one without it is refused.
        async Task<SalesChannel> Create(string name, SalesChannelType type, DbObjectId owner, decimal revenue, RequestContext? context = null)
        {
            var channel = await channels.CreateChannelAsync(new CreateEnhancedSalesChannelDto
            {
                Name = name, Type = type, OwnerMerchantId = owner,
                MarketplacePlatform = type == SalesChannelType.Marketplace ? ProductFeedType.GoogleShopping : null
            }, context);
            channel.TotalRevenue = revenue;
            return await repository.UpdateAsync(channel);
        }

        // Created under the scoped context while asking for another owner; the assertion below
        // expects the owner to be replaced by the caller's merchant.
        var shop = await Create("Shop", SalesChannelType.Online, other, 100, scoped);
        var market = await Create("Market", SalesChannelType.Marketplace, merchant, 250);
        var foreign = await Create("Elsewhere", SalesChannelType.Online, other, 999);

        Assert.Equal(merchant, shop.OwnerMerchantId);
        // The scope overrides the requested merchant: only Shop and Market count, 100 + 250 = 350,
        // and the foreign 999 is left out.
        Assert.Equal(350, await channels.GetTotalRevenueAsync(other, null, null, scoped));
        // Unscoped, all three add up: 100 + 250 + 999 = 1349.
        Assert.Equal(1349, await channels.GetTotalRevenueAsync(null, null, null, admin));
        Assert.Equal(new Dictionary<SalesChannelType, decimal> { [SalesChannelType.Online] = 100, [SalesChannelType.Marketplace] = 250 },
            await channels.GetRevenueByChannelTypeAsync(null, null, null, scoped));
        // Market's 250 beats Shop's 100 for the single top slot.
        Assert.Equal(["Market"], (await channels.GetTopPerformingChannelsAsync(null, 1, scoped)).Select(c => c.Name));
        Assert.Equal(2, (await channels.GetByMerchantAsync(merchant, scoped)).Count);
        // Asking for another merchant's list, or for a foreign channel by id, throws instead of
        // returning empty.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => channels.GetByMerchantAsync(other, scoped));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => channels.GetChannelByIdAsync(foreign.Id, scoped));
        // A minRevenue of 100 keeps Shop at exactly 100, and descending revenue puts Market first.
        Assert.Equal(["Market", "Shop"], (await channels.GetChannelsAsync(minRevenue: 100, sortBy: "totalRevenue", sortDirection: "desc",
            requestContext: scoped)).Select(c => c.Name));
        Assert.Equal([shop.Id], (await channels.GetChannelsGroupedByTypeAsync(null, scoped))[SalesChannelType.Online].Select(c => c.Id));

        Assert.Equal("Web shop", (await channels.UpdateChannelAsync(shop.Id, new UpdateEnhancedSalesChannelDto { Name = "Web shop" }, scoped)).Name);
        // One foreign id rejects the whole batch. The admin count below finds only Shop and Market
        // inactive, so the foreign channel was left unchanged.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => channels.BulkUpdateActiveStatusAsync([shop.Id, foreign.Id], false, scoped));
        Assert.True(await channels.BulkUpdateActiveStatusAsync([shop.Id, market.Id], false, scoped));
        Assert.Equal(2, (await channels.GetChannelsAsync(isActive: false, requestContext: admin)).Count);

        await channels.SynchronizeChannelAsync(shop.Id, scoped);
        // Synchronising stamps LastSyncUtc.
        Assert.NotNull((await channels.GetChannelByIdAsync(shop.Id, scoped))!.LastSyncUtc);
        // Deletion here passes no context.
        await channels.DeleteChannelAsync(shop.Id);
        Assert.Null(await channels.GetChannelByIdAsync(shop.Id, admin));
    }

    /// <summary>
    /// Each case lacks one required piece: a blank name, the Unknown type, or a marketplace channel
    /// with no feed platform.
    /// </summary>
    [Theory]
    [InlineData(" ", SalesChannelType.Online)]
    [InlineData("Shop", SalesChannelType.Unknown)]
    [InlineData("Market", SalesChannelType.Marketplace)]
    public async Task A_channel_without_a_name_a_type_or_a_marketplace_platform_is_refused(string name, SalesChannelType type)
    {
        var channels = PlatformTestHost.Start().GetRequiredService<ISalesChannelService>();
        await Assert.ThrowsAsync<ValidationException>(() =>
            channels.CreateChannelAsync(new CreateEnhancedSalesChannelDto { Name = name, Type = type, OwnerMerchantId = DbObjectId.NewId() }));
    }

    [Fact]
    public async Task Channel_stock_is_allocated_filtered_grouped_optimised_restocked_and_deleted_unless_reserved()
    {
        var services = PlatformTestHost.Start();
        var allocations = services.GetRequiredService<ISalesChannelStockAllocationService>();
        var repository = services.GetRequiredService<ISalesChannelStockAllocationRepository>();
        var (merchant, web, market) = (DbObjectId.NewId(), DbObjectId.NewId(), DbObjectId.NewId());
        // Allocates 200 with a 300 ceiling, then sets 170 as reserved directly through the
        // repository.
        var busy = await allocations.CreateAllocationAsync(new CreateStockAllocationDto
            { MerchantId = merchant, SalesChannelId = web, ProductId = DbObjectId.NewId(), AllocationQuantity = 200, MaxStockLevel = 300 });
        busy.ReservedQuantity = 170;
        await repository.UpdateAsync(busy);
        var idle = await allocations.CreateAllocationAsync(new CreateStockAllocationDto
            { MerchantId = merchant, SalesChannelId = market, ProductId = DbObjectId.NewId(), AllocationQuantity = 20 });
        // A third allocation belongs to another merchant but shares the web channel.
        await allocations.CreateAllocationAsync(new CreateStockAllocationDto
            { MerchantId = DbObjectId.NewId(), SalesChannelId = web, ProductId = DbObjectId.NewId(), AllocationQuantity = 1 });

        Assert.Equal(2, (await allocations.GetAllocationsAsync(merchant)).TotalCount);
        // The expected order puts the idle allocation ahead of the busy one.
        Assert.Equal([market, web], (await allocations.GetAllocationsAsync(merchant, sortBy: "AvailableQuantity")).Select(a => a.SalesChannelId));
        // Sorting by channel id is expected to follow the ordinal order of the ids' string forms.
        Assert.Equal(new[] { market, web }.OrderBy(id => id.ToString(), StringComparer.Ordinal),
            (await allocations.GetAllocationsAsync(merchant, sortBy: "SalesChannelId")).Select(a => a.SalesChannelId));
        var updated = await allocations.UpdateAllocationAsync(busy.Id, new UpdateStockAllocationDto { ReorderTriggerQuantity = 40 });
        Assert.Equal(SalesChannelStockStatus.NotAllocated, updated.StockStatus);
        // After the trigger change, only busy is reported as needing restock and as an alert.
        Assert.Equal([busy.Id], (await allocations.GetRestockRequiredAsync(merchant)).Select(a => a.Id));
        Assert.Equal([busy.Id], (await allocations.GetAllocationsAsync(merchant, alertsOnly: true)).Select(a => a.Id));
        // Grouping without a merchant spans all merchants: web holds busy and the other merchant's
        // allocation.
        Assert.Equal(2, (await allocations.GetAllocationsGroupedByChannelAsync())[web.ToString()].Count);

        var optimised = (OptimizeAllocationsResult)await allocations.OptimizeAllocationsAsync(new OptimizeAllocationsRequest { MerchantId = merchant });
        // Busy is expected to rise from 200 to 240, a factor of 1.2, and idle to fall from 20 to
        // 14, a factor of 0.7, in that order.
        Assert.Equal([(busy.Id, 240m), (idle.Id, 14m)], optimised.Optimizations.Select(o => (o.AllocationId, o.RecommendedQuantity)));
        // Busy has 170 of its 200 reserved, and its reason is expected to cite high utilization.
        Assert.StartsWith("High utilization rate", optimised.Optimizations[0].Reason);

        var restock = (ProcessRestockResult)await allocations.ProcessRestockAsync(idle.Id, new ProcessRestockRequest());
        // A default restock of idle: 20 + 80 = 100, and the cost of 800 over 80 units is 10 per
        // unit. 24 is the estimated days of sales.
        Assert.Equal((20m, 80m, 100m, 800m, 24), (restock.PreviousQuantity, restock.RestockQuantity, restock.NewQuantity, restock.RestockCost, restock.EstimatedSalesDays));
        Assert.NotNull((await allocations.GetAllocationByIdAsync(idle.Id))!.LastRestockUtc);

        // Busy still has reserved stock, so deleting it is refused. Idle has none and is deleted,
        // after which a second delete reports NotFound.
        await Assert.ThrowsAsync<BusinessLogicException>(() => allocations.DeleteAllocationAsync(busy.Id));
        await allocations.DeleteAllocationAsync(idle.Id);
        Assert.Null(await allocations.GetAllocationByIdAsync(idle.Id));
        await Assert.ThrowsAsync<NotFoundException>(() => allocations.DeleteAllocationAsync(idle.Id));
    }

    [Fact]
    public async Task OeSterling_accounts_are_funded_charged_for_usage_billed_when_funds_cover_it_and_kept_while_they_hold_funds()
    {
        var billing = PlatformTestHost.Start().GetRequiredService<IOeSterlingBillingService>();
        var merchant = DbObjectId.NewId();
        // Two accounts for one merchant, holding 50 and 5.
        var funded = await billing.CreateAccountAsync(new CreateOeSterlingAccountDto { MerchantId = merchant, InitialBalance = 50 });
        var poor = await billing.CreateAccountAsync(new CreateOeSterlingAccountDto { MerchantId = merchant, InitialBalance = 5 });

        Assert.Equal(75, ((AddFundsResult)await billing.AddFundsAsync(funded.Id, new AddFundsRequest { Amount = 25 })).NewBalance);
        // Usage cost is quantity times unit cost: 3 × 5 = 15. The storage record below adds 2 × 4
        // = 8, and poor's record costs 1 × 10 = 10.
        Assert.Equal(15, (await billing.RecordUsageAsync(funded.Id, new RecordUsageRequest { UsageType = OeSterlingUsageType.ApiCall, Quantity = 3, UnitCost = 5 })).TotalCost);
        await billing.RecordUsageAsync(funded.Id, new RecordUsageRequest { UsageType = OeSterlingUsageType.Storage, Quantity = 2, UnitCost = 4 });
        await billing.RecordUsageAsync(poor.Id, new RecordUsageRequest { UsageType = OeSterlingUsageType.Storage, Quantity = 1, UnitCost = 10 });

        var balance = (AccountBalanceResponse)await billing.GetAccountBalanceAsync(funded.Id);
        // Recording usage leaves the balance at 75, so charges stay pending until billing runs.
        Assert.Equal((75m, 2), (balance.TotalBalance, balance.RecentTransactions.Count));
        Assert.Single(await billing.GetAccountUsageAsync(funded.Id, usageType: OeSterlingUsageType.ApiCall));
        // Only poor is flagged; its pending 10 is above its balance of 5.
        Assert.Equal([poor.Id], (await billing.GetAccountsRequiringAttentionAsync(merchant))!.Select(a => a.Id));
        Assert.Equal(2, (await billing.GetAccountsAsync(merchant, sortBy: "AvailableBalance"))!.Count);

        // Billing checks both accounts but charges only funded, whose 15 + 8 = 23 fits its
        // balance; poor's 10 does not fit its 5.
        var processed = (ProcessPendingBillingResult)await billing.ProcessPendingBillingAsync();
        Assert.Equal((1, 23m, 2), (processed.ProcessedAccounts, processed.TotalChargesProcessed, processed.TotalAccountsChecked));
        var charged = (await billing.GetAccountByIdAsync(funded.Id))!;
        // Funded drops to 75 − 23 = 52, its pending charges are cleared, and the 23 moves into
        // total charges.
        Assert.Equal((52m, 0m, 23m), (charged.AvailableBalance, charged.UsageMetrics.PendingCharges, charged.UsageMetrics.TotalCharges));
        // All of funded's usage is marked processed, while poor's one record stays pending.
        Assert.Empty(await billing.GetAccountUsageAsync(funded.Id, processed: false));
        Assert.Single(await billing.GetAccountUsageAsync(poor.Id, processed: false));

        Assert.False((await billing.UpdateAccountAsync(funded.Id, new UpdateOeSterlingAccountDto { IsActive = false })).IsActive);
        // Funded still holds 52, so deleting it is refused. A new account with no initial balance
        // can be deleted.
        await Assert.ThrowsAsync<BusinessLogicException>(() => billing.DeleteAccountAsync(funded.Id));
        var empty = await billing.CreateAccountAsync(new CreateOeSterlingAccountDto { MerchantId = merchant });
        await billing.DeleteAccountAsync(empty.Id);
        Assert.Null(await billing.GetAccountByIdAsync(empty.Id));
        Assert.Equal(0, ((BillingAnalyticsResponse)await billing.GetBillingAnalyticsAsync()).TotalAccounts);
    }

    [Fact]
    public async Task Funds_and_usage_are_refused_for_bad_amounts_and_unknown_accounts()
    {
        var billing = PlatformTestHost.Start().GetRequiredService<IOeSterlingBillingService>();
        var account = await billing.CreateAccountAsync(new CreateOeSterlingAccountDto { MerchantId = DbObjectId.NewId() });
        // A zero amount and a negative unit cost on an existing account are argument errors, while
        // an unknown account gives NotFound.
        await Assert.ThrowsAsync<ArgumentException>(() => billing.AddFundsAsync(account.Id, new AddFundsRequest { Amount = 0 }));
        await Assert.ThrowsAsync<ArgumentException>(() => billing.RecordUsageAsync(account.Id, new RecordUsageRequest { Quantity = 1, UnitCost = -1 }));
        await Assert.ThrowsAsync<NotFoundException>(() => billing.AddFundsAsync(DbObjectId.NewId(), new AddFundsRequest { Amount = 1 }));
    }
}
