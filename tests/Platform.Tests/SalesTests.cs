using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Biz.Customers;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Data.Platform.Accounts;
using TorroZo.Services.Platform.Biz.Inventory;
using TorroZo.Services.Platform.Biz.Sales;

namespace Platform.Tests;

public class SalesTests
{
    private sealed record Shop(IServiceProvider Services, DbObjectId Merchant, DbObjectId Customer, DbObjectId Product);

    /// <summary>A merchant with a customer and 10 of one product in stock.</summary>
    private static async Task<Shop> ShopAsync()
    {
        var services = PlatformTestHost.Start();
        var merchant = new Merchant { Name = "Shop" };
        await services.GetRequiredService<MerchantRepository>().SaveAsync(merchant);
        var customer = await services.GetRequiredService<TorroZo.Data.Platform.ICustomerRepository>()
            .CreateAsync(new Customer { Email = $"{Guid.NewGuid():N}@mail.example", FirstName = "Ann", LastName = "Lee", OwnerMerchantId = merchant.Id });
        var product = DbObjectId.NewId();
        await services.GetRequiredService<ProductStockService>().AddStockAsync(product, null, 10, merchant.Id);
        return new Shop(services, merchant.Id, customer.Id, product);
    }

    private static CreateSalesOrderDto Order(Shop shop, decimal quantity)
        => new() { CustomerId = shop.Customer, Items = [new() { ProductId = shop.Product, ProductName = "Mug", Quantity = quantity }] };

    private static async Task<(decimal Available, decimal Reserved)> StockAsync(Shop shop)
    {
        var level = (await shop.Services.GetRequiredService<ProductStockService>().GetStockLevelAsync(shop.Product, null, shop.Merchant))!;
        return (level.AvailableQuantity, level.ReservedQuantity);
    }

    [Fact]
    public async Task Sales_orders_are_created_with_stock_reserved_found_updated_confirmed_cancelled_and_deleted()
    {
        var shop = await ShopAsync();
        var orders = shop.Services.GetRequiredService<SalesOrderService>();

        var order = await orders.CreateAsync(Order(shop, 3), shop.Merchant);
        Assert.Equal((OrderStatus.Draft, "Ann Lee"), (order.OrderStatus, order.CustomerName));
        Assert.Equal((7m, 3m), await StockAsync(shop));
        Assert.Equal(order.Id, (await orders.GetByOrderNumberAsync(order.OrderNumber, shop.Merchant))!.Id);
        Assert.Null(await orders.GetByIdAsync(order.Id, DbObjectId.NewId()));
        Assert.Equal("fragile", (await orders.UpdateAsync(order.Id, new UpdateSalesOrderDto { ShippingNotes = "fragile" }, shop.Merchant))!.ShippingNotes);

        await orders.UpdateStatusAsync(order.Id, shop.Merchant, OrderStatus.Confirmed);
        Assert.Equal((7m, 0m), await StockAsync(shop));
        await Assert.ThrowsAsync<InvalidOperationException>(() => orders.DeleteAsync(order.Id, shop.Merchant));

        var second = await orders.CreateAsync(Order(shop, 2), shop.Merchant);
        Assert.Equal([second.Id], (await orders.SearchOrdersAsync(new SalesOrderSearchParams { Status = OrderStatus.Draft }, shop.Merchant)).Select(o => o.Id));
        await orders.UpdateStatusAsync(second.Id, shop.Merchant, OrderStatus.Cancelled);
        Assert.Equal((7m, 0m), await StockAsync(shop));
        Assert.True(await orders.DeleteAsync(second.Id, shop.Merchant));
        Assert.Equal([order.Id], (await orders.SearchOrdersAsync(new SalesOrderSearchParams(), shop.Merchant)).Select(o => o.Id));
        Assert.Equal((7m, 0m), await StockAsync(shop));

        Assert.True(await orders.DeleteAsync((await orders.CreateAsync(Order(shop, 2), shop.Merchant)).Id, shop.Merchant));
        Assert.Equal((7m, 0m), await StockAsync(shop));
    }

    [Fact]
    public async Task A_sales_order_beyond_the_stock_or_for_another_merchants_customer_is_refused_and_not_kept()
    {
        var shop = await ShopAsync();
        var orders = shop.Services.GetRequiredService<SalesOrderService>();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => orders.CreateAsync(Order(shop, 11), shop.Merchant));
        Assert.StartsWith("Cannot create order: Insufficient stock", error.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => orders.CreateAsync(Order(shop, 1), DbObjectId.NewId()));
        Assert.Empty(await orders.SearchOrdersAsync(new SalesOrderSearchParams(), shop.Merchant));
        Assert.Equal((10m, 0m), await StockAsync(shop));
    }

    [Fact]
    public async Task Sales_orders_are_searched_sorted_and_paged_within_the_merchant()
    {
        var shop = await ShopAsync();
        var orders = shop.Services.GetRequiredService<SalesOrderService>();
        var created = new List<SalesOrder>();
        foreach (var quantity in new[] { 1m, 1m, 1m })
            created.Add(await orders.CreateAsync(Order(shop, quantity), shop.Merchant));

        var newestFirst = await orders.SearchOrdersAsync(new SalesOrderSearchParams { PageSize = 2 }, shop.Merchant);
        Assert.Equal(3, newestFirst.TotalCount);
        Assert.Equal([created[2].Id, created[1].Id], newestFirst.Select(o => o.Id));
        var byNumber = await orders.SearchOrdersAsync(new SalesOrderSearchParams { SortBy = "order_number", SortOrder = "asc", Page = 2, PageSize = 2 }, shop.Merchant);
        Assert.Equal([created.MaxBy(o => o.OrderNumber)!.Id], byNumber.Select(o => o.Id));
        Assert.Equal([created[1].Id], (await orders.SearchOrdersAsync(new SalesOrderSearchParams { Search = created[1].OrderNumber }, shop.Merchant)).Select(o => o.Id));
        var other = await shop.Services.GetRequiredService<TorroZo.Data.Platform.ICustomerRepository>()
            .CreateAsync(new Customer { Email = "cy@mail.example", OwnerMerchantId = shop.Merchant });
        var otherOrder = Order(shop, 1);
        otherOrder.CustomerId = other.Id;
        await orders.CreateAsync(otherOrder, shop.Merchant);
        var byCustomer = await orders.SearchOrdersAsync(new SalesOrderSearchParams { SortBy = "customer_id", SortOrder = "asc" }, shop.Merchant);
        Assert.Equal(byCustomer.Select(o => o.CustomerId.ToString()).Order(StringComparer.Ordinal), byCustomer.Select(o => o.CustomerId.ToString()));
        Assert.Equal(2, byCustomer.Select(o => o.CustomerId).Distinct().Count());
        Assert.Empty(await orders.SearchOrdersAsync(new SalesOrderSearchParams { CustomerName = "Bob" }, shop.Merchant));
        Assert.Empty(await orders.SearchOrdersAsync(new SalesOrderSearchParams(), DbObjectId.NewId()));
    }

    [Fact]
    public async Task Sales_channels_are_created_read_updated_listed_and_summarised_per_merchant()
    {
        var services = PlatformTestHost.Start();
        var channels = services.GetRequiredService<SalesChannelService>();
        var merchant = DbObjectId.NewId();

        var web = await channels.CreateSalesChannelAsync(new CreateSalesChannelRequest { Name = "Web", Type = SalesChannelType.Website, IsActive = true }, merchant);
        var market = await channels.CreateSalesChannelAsync(new CreateSalesChannelRequest { Name = "Market", Type = SalesChannelType.Marketplace, IsActive = true }, merchant);
        Assert.Equal("Web", (await channels.GetSalesChannelByIdAsync(web.Id.ToString(), merchant))!.Name);
        Assert.Null(await channels.GetSalesChannelByIdAsync(web.Id.ToString(), DbObjectId.NewId()));
        Assert.Null(await channels.GetSalesChannelByIdAsync("not-an-id", merchant));

        var updated = await channels.UpdateSalesChannelAsync(market.Id.ToString(), new UpdateSalesChannelRequest { Description = "stalls", IsActive = false }, merchant);
        Assert.Equal(("Market", "stalls", false), (updated!.Name, updated.Description, updated.IsActive));
        var (listed, count) = await channels.ListSalesChannelsAsync(new ListSalesChannelsRequest { Type = SalesChannelType.Marketplace }, merchant);
        Assert.Equal([market.Id], listed.Select(c => c.Id));
        Assert.Equal(1, count);
        Assert.Equal([web.Id], (await channels.GetChannelPerformanceAsync(merchant)).Select(p => p.ChannelId));
    }

    [Fact]
    public async Task Advanced_inventory_records_adjustments_and_transfers_and_reports_alerts_valuation_and_movements()
    {
        var inventory = PlatformTestHost.Start().GetRequiredService<AdvancedInventoryService>();
        var product = DbObjectId.NewId();
        var user = DbObjectId.NewId();

        var adjustment = await inventory.CreateStockAdjustmentAsync(new CreateStockAdjustmentRequest { ProductId = product.ToString(), QuantityChange = -4 }, DbObjectId.NewId(), user);
        Assert.Equal((product, 96, user, (DbObjectId?)null), (adjustment.ProductId, adjustment.QuantityAfter, adjustment.AdjustedBy, adjustment.LocationId));
        var transfer = await inventory.CreateStockTransferAsync(new CreateStockTransferRequest
            { ProductId = product.ToString(), FromLocationId = DbObjectId.NewId().ToString(), ToLocationId = DbObjectId.NewId().ToString(), Quantity = 5 }, DbObjectId.NewId(), user);
        Assert.Equal((StockTransferStatus.Pending, 5), (transfer.Status, transfer.Quantity));
        var received = await inventory.UpdateStockTransferStatusAsync(transfer.Id.ToString(), new UpdateStockTransferStatusRequest { Status = StockTransferStatus.Completed }, DbObjectId.NewId(), user);
        Assert.Equal(StockTransferStatus.Completed, received!.Status);
        Assert.NotNull(received.ReceivedOnUtc);

        Assert.Equal([StockAlertType.BelowReorderPoint, StockAlertType.OutOfStock], (await inventory.GetStockAlertsAsync(new(), DbObjectId.NewId())).Items.Select(a => a.AlertType));
        Assert.All(await inventory.GetInventoryValuationAsync(new InventoryValuationRequest(), DbObjectId.NewId()), v => Assert.Equal(v.QuantityOnHand * v.UnitCost, v.TotalValue));
        var movement = Assert.Single(await inventory.GetStockMovementReportAsync(new StockMovementReportRequest(), DbObjectId.NewId()));
        Assert.Equal(movement.OpeningStock + movement.Received - movement.Sold + movement.Returned + movement.Adjusted + movement.Transferred, movement.ClosingStock);
    }

    [Fact]
    public async Task Fulfilments_count_lines_and_stamp_each_step_up_to_the_status()
    {
        var fulfilment = PlatformTestHost.Start().GetRequiredService<OrderFulfillmentService>();
        var created = await fulfilment.CreateFulfillmentAsync(new CreateFulfillmentRequest
            { OrderId = DbObjectId.NewId().ToString(), Items = [new() { OrderLineItemId = DbObjectId.NewId().ToString(), QuantityToFulfill = 3 }] }, DbObjectId.NewId(), DbObjectId.NewId());
        Assert.Equal((FulfillmentStatus.Pending, 5, 3), (created.Status, created.Items[0].QuantityOrdered, created.Items[0].QuantityFulfilled));

        var packed = await fulfilment.UpdateFulfillmentStatusAsync(created.Id, new UpdateFulfillmentStatusRequest { Status = FulfillmentStatus.Packed }, DbObjectId.NewId(), DbObjectId.NewId());
        Assert.Equal((true, true, false), (packed.PickedOnUtc.HasValue, packed.PackedOnUtc.HasValue, packed.ShippedOnUtc.HasValue));
        var tracked = await fulfilment.AddTrackingInfoAsync(created.Id, new AddTrackingInfoRequest { TrackingNumber = "JD1", Carrier = "DHL" }, DbObjectId.NewId(), DbObjectId.NewId());
        Assert.Equal((FulfillmentStatus.Shipped, "JD1"), (tracked.Status, tracked.TrackingNumber));
        Assert.Equal(5, (await fulfilment.GeneratePickListAsync(created.Id, DbObjectId.NewId())).Items.Count);
    }

    [Fact]
    public async Task Price_rules_and_discount_codes_are_made_from_the_request()
    {
        var pricing = PlatformTestHost.Start().GetRequiredService<PricingDiscountService>();
        var rule = await pricing.CreatePriceRuleAsync(new CreatePriceRuleRequest { Name = "Spring", Type = PriceRuleType.FixedAmount, Value = 5, IsActive = true }, DbObjectId.NewId());
        Assert.Equal(("Spring", PriceRuleType.FixedAmount, 5m), (rule.Name, rule.Type, rule.Value));
        var code = await pricing.CreateDiscountCodeAsync(new CreateDiscountCodeRequest { Code = "TEN", Value = 10, MaxUses = 3 }, DbObjectId.NewId());
        Assert.Equal(("TEN", 0, 3), (code.Code, code.UsedCount, code.MaxUses));
        Assert.Equal("TEN", (await pricing.ValidateDiscountCodeAsync(new ValidateDiscountCodeRequest { Code = "TEN" }, DbObjectId.NewId())).Code);
    }

    [Fact]
    public async Task A_quote_totals_its_lines_with_tax_and_converts_to_an_order()
    {
        var quotes = PlatformTestHost.Start().GetRequiredService<QuoteEstimateService>();
        var quote = await quotes.CreateQuoteAsync(new CreateQuoteRequest
        {
            CustomerId = DbObjectId.NewId().ToString(),
            Items = [new() { ProductId = DbObjectId.NewId().ToString(), Quantity = 2, UnitPrice = 50, Discount = 10 }, new() { ProductId = DbObjectId.NewId().ToString(), Quantity = 1, UnitPrice = 10 }]
        }, DbObjectId.NewId(), DbObjectId.NewId());
        Assert.Equal((100m, 10m, 110m, 90m), (quote.Subtotal, quote.Tax, quote.Total, quote.Items[0].LineTotal));

        var converted = await quotes.ConvertQuoteToOrderAsync(quote.Id.ToString(), new ConvertQuoteToOrderRequest(), DbObjectId.NewId());
        Assert.Equal((QuoteStatus.Converted, true), (converted!.Status, converted.OrderId.HasValue));
    }

    [Fact]
    public async Task Returns_refund_per_unit_restock_new_items_and_are_approved_and_refunded()
    {
        var returns = PlatformTestHost.Start().GetRequiredService<ReturnsRefundsService>();
        var created = await returns.CreateReturnAsync(new CreateReturnRequest
        {
            OrderId = DbObjectId.NewId().ToString(),
            Items = [new() { Quantity = 3, Condition = ReturnItemCondition.New }, new() { Quantity = 1, Condition = ReturnItemCondition.Used }]
        }, DbObjectId.NewId(), DbObjectId.NewId());
        Assert.Equal([(89.97m, true), (29.99m, false)], created.Items.Select(i => (i.RefundAmount, i.RestockToInventory)));

        var approved = await returns.ApproveReturnAsync(created.Id, new ApproveReturnRequest { Approved = true, Items = [new() { ApprovedQuantity = 1, RefundAmount = 10 }, new() { ApprovedQuantity = 1, RefundAmount = 20 }] }, DbObjectId.NewId(), DbObjectId.NewId());
        Assert.Equal((ReturnStatus.Approved, 30m), (approved!.Status, approved.RefundAmount));
        var refunded = await returns.ProcessRefundAsync(created.Id, new ProcessRefundRequest { RefundAmount = 30, Method = RefundMethod.StoreCredit }, DbObjectId.NewId(), DbObjectId.NewId());
        Assert.Equal((ReturnStatus.Refunded, RefundStatus.Completed, "StoreCredit"), (refunded!.Status, refunded.RefundStatus, refunded.RefundMethod));
        Assert.Equal(250, (await returns.ListReturnsAsync(new ListReturnsRequest { PageSize = 8 }, DbObjectId.NewId())).Total);
    }

    [Fact]
    public async Task Suppliers_are_made_and_changed_and_purchase_orders_total_their_lines()
    {
        var purchasing = PlatformTestHost.Start().GetRequiredService<SupplierPurchaseOrderService>();
        var supplier = await purchasing.CreateSupplierAsync(new CreateSupplierRequest { Name = "Acme", Code = "AC", PaymentTerms = PaymentTerms.Net60 }, DbObjectId.NewId());
        Assert.Equal(("Acme", PaymentTerms.Net60, 0), (supplier.Name, supplier.PaymentTerms, supplier.TotalPurchaseOrders));
        var changed = await purchasing.UpdateSupplierAsync(supplier.Id.ToString(), new UpdateSupplierRequest { Name = "", Email = "po@acme.example" }, DbObjectId.NewId());
        Assert.Equal("po@acme.example", changed.Email);
        Assert.NotEqual("", changed.Name);

        var order = await purchasing.CreatePurchaseOrderAsync(new CreatePurchaseOrderRequest
            { SupplierId = supplier.Id.ToString(), Items = [new() { ProductId = DbObjectId.NewId().ToString(), Quantity = 2, UnitCost = 100, Discount = 10 }] }, DbObjectId.NewId(), DbObjectId.NewId());
        Assert.Equal((PurchaseOrderStatus.Draft, 190m, 19m, 209m, 2), (order.Status, order.Subtotal, order.Tax, order.Total, order.Items[0].QuantityRemaining));
        var status = await purchasing.UpdatePurchaseOrderStatusAsync(order.Id.ToString(), new UpdatePurchaseOrderStatusRequest { Status = PurchaseOrderStatus.Cancelled }, DbObjectId.NewId(), DbObjectId.NewId());
        Assert.Equal(PurchaseOrderStatus.Cancelled, status.Status);
    }

    [Fact]
    public async Task Warehouses_and_bin_locations_are_made_and_a_location_update_recomputes_its_utilisation()
    {
        var warehouses = PlatformTestHost.Start().GetRequiredService<WarehouseLocationService>();
        var warehouse = await warehouses.CreateWarehouseAsync(new CreateWarehouseRequest { Name = "North", Code = "N1", IsPrimary = true }, DbObjectId.NewId());
        Assert.Equal(("North", true, 0), (warehouse!.Name, warehouse.IsPrimary, warehouse.TotalLocations));
        Assert.False((await warehouses.UpdateWarehouseAsync(warehouse.Id.ToString(), new UpdateWarehouseRequest { IsActive = false }, DbObjectId.NewId()))!.IsActive);

        var location = await warehouses.CreateLocationAsync(new CreateLocationRequest { WarehouseId = warehouse.Id.ToString(), Name = "A1", Capacity = 50 }, DbObjectId.NewId());
        Assert.Equal((warehouse.Id, 0), (location!.WarehouseId, location.UtilizationPercentage));
        var resized = await warehouses.UpdateLocationAsync(location.Id.ToString(), new UpdateLocationRequest { Capacity = 120 }, DbObjectId.NewId());
        Assert.Equal(resized!.CurrentQuantity * 100 / 120, resized.UtilizationPercentage);
    }
}
