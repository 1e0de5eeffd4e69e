/*
 * Drives the two stock services through a fixed sequence of calls and checks the quantities that
 * follow. InventoryService tracks quantity and reservations per product id, with a low-stock
 * listing. ProductStockService keeps a per-merchant stock level fed by sales-order operations.
 * Each of its changes is logged with an operation type and a numbered code.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Biz.Inventory;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Services.Platform.Biz.Inventory;

namespace Platform.Tests;

public class StockTests
{
    [Fact]
    public async Task Inventory_is_adjusted_reserved_released_and_low_stock_is_listed()
    {
        var inventory = PlatformTestHost.Start().GetRequiredService<InventoryService>();
        var product = DbObjectId.NewId().ToString();
        var other = DbObjectId.NewId().ToString();

        // Each adjustment returns the item with its new quantity: 20, then 20 − 5 = 15.
        Assert.Equal(20, (await inventory.AdjustStockAsync(product, 20, "receipt")).Quantity);
        await inventory.AdjustStockAsync(other, 5, "receipt");
        Assert.Equal(15, (await inventory.AdjustStockAsync(product, -5, "damage")).Quantity);
        // Taking 16 from 15 would go negative and is refused, as is a negative adjustment to a
        // product with no stock record.
        await Assert.ThrowsAsync<InvalidOperationException>(() => inventory.AdjustStockAsync(product, -16, "too many"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => inventory.AdjustStockAsync(DbObjectId.NewId().ToString(), -1, "shrink"));

        Assert.True(await inventory.ReserveStockAsync(product, 6, "r1"));
        // With 6 of 15 reserved only 9 remain, so reserving 10 fails.
        await Assert.ThrowsAsync<InvalidOperationException>(() => inventory.ReserveStockAsync(product, 10, "r2"));
        // At this point both products are listed as low stock, compared as sorted ids.
        Assert.Equal(new[] { other, product }.Order(), (await inventory.GetLowStockItemsAsync()).Select(i => i.ProductId.ToString()).Order());
        // Releasing under an unknown reservation id returns false.
        Assert.False(await inventory.ReleaseStockAsync(product, 6, "unknown"));
        // Releasing 10 against r1, which holds only 6, still succeeds and leaves nothing reserved.
        Assert.True(await inventory.ReleaseStockAsync(product, 10, "r1"));

        var item = (await inventory.GetByProductIdAsync(product))!;
        Assert.Equal((15, 0, 15), (item.Quantity, item.ReservedQuantity, item.AvailableQuantity));
        // With the reservation gone, only the other product stays low, and the status count
        // agrees.
        Assert.Equal([other], (await inventory.GetLowStockItemsAsync()).Select(i => i.ProductId.ToString()));
        Assert.Equal(1, await inventory.CountAsync(status: "low-stock"));
    }

    [Fact]
    public async Task Merchant_stock_is_restocked_reserved_committed_released_adjusted_and_logged_with_numbers()
    {
        var services = PlatformTestHost.Start();
        var merchant = new Merchant { Name = "Shop" };
        await services.GetRequiredService<TorroZo.Data.Platform.Accounts.MerchantRepository>().SaveAsync(merchant);
        var stock = services.GetRequiredService<ProductStockService>();
        var product = DbObjectId.NewId();
        // Each order also carries an item with no product id and a quantity of 99. The expected
        // levels show it does not affect this product's stock.
        List<SalesOrderItem> Items(decimal quantity) => [new() { ProductId = product, Quantity = quantity }, new() { Quantity = 99 }];

        Assert.True(await stock.AddStockAsync(product, null, 10, merchant.Id, reason: "delivery"));
        Assert.Equal([10m], (await stock.GetProductStockLevelsAsync(new ProductStockQuery { ProductId = product })).Select(s => s.AvailableQuantity));
        await stock.ReserveStockAsync(DbObjectId.NewId(), Items(3), merchant.Id);
        await stock.CommitStockAsync(DbObjectId.NewId(), Items(3), merchant.Id);
        await stock.ReserveStockAsync(DbObjectId.NewId(), Items(4), merchant.Id);
        await stock.ReleaseStockAsync(DbObjectId.NewId(), Items(4), merchant.Id);
        await stock.AdjustStockAsync(product, null, -2, merchant.Id);
        await Assert.ThrowsAsync<InvalidOperationException>(() => stock.ReserveStockAsync(DbObjectId.NewId(), Items(6), merchant.Id));

        var level = (await stock.GetStockLevelAsync(product, null, merchant.Id))!;
        // Trace: 10 received. Reserve 3 gives 7 available, 3 reserved. Commit 3 gives 7, 0.
        // Reserve 4 gives 3, 4. Release 4 gives 7, 0. Adjust −2 gives 5, 0. Reserving 6 then
        // fails.
        Assert.Equal((5m, 0m), (level.AvailableQuantity, level.ReservedQuantity));
        Assert.Equal([5m], (await stock.GetProductStockLevelsAsync(new ProductStockQuery { ProductId = product })).Select(s => s.AvailableQuantity));
        Assert.True(await stock.CheckStockAvailabilityAsync(product, null, 5, merchant.Id));
        Assert.False(await stock.CheckStockAvailabilityAsync(product, null, 6, merchant.Id));
        var history = await stock.GetStockHistoryAsync(level.Id);
        // History comes newest first, with one entry per successful operation. The refused
        // reservation adds none, and the release is logged as a sales-order cancellation.
        Assert.Equal(
            [StockOperationType.AuditAdjustment, StockOperationType.SalesOrderCancellation, StockOperationType.SalesOrderReserve,
             StockOperationType.SalesOrderCommit, StockOperationType.SalesOrderReserve, StockOperationType.InventoryReceipt],
            history.Select(h => h.OperationType));
        // Operation numbers run from 0001 to 0006 in the order the operations happened, each built
        // from today's UTC date.
        Assert.Equal(Enumerable.Range(1, 6).Reverse().Select(n => $"SOP-{DateTime.UtcNow:yyyyMMdd}-{n:D4}"), history.Select(h => h.OperationNumber));
    }
}
