/*
 * Checks dashboard figures against a small data set written straight into the PlatformDb
 * collections. The data set holds four orders in four statuses, one of them 40 days old, plus
 * three customers and three products with different stock. Cached dashboard entries are removed
 * first, so the service computes from this data. The expected numbers follow from which orders
 * count as revenue (all but the cancelled one) and which fall inside the recent windows.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Biz.Customers;
using TorroZo.Biz.Orders;
using TorroZo.Biz.Products;
using TorroZo.Data.Platform;
using TorroZo.Restme;
using TorroZo.Restme.Abstractions;
using TorroZo.Services.Platform.Biz.Dashboard;

namespace Platform.Tests;

public class DashboardTests
{
    [Fact]
    public async Task Dashboard_figures_are_computed_from_the_stored_orders_customers_and_products()
    {
        var services = PlatformTestHost.Start();
        // Removes cached dashboard results first, so each call below computes from the inserted
        // data.
        await services.GetRequiredService<IRestme>().GetProvider<ICacheProvider>("default")!.RemoveAsync("dashboard:*");
        var db = services.GetRequiredService<PlatformDb>();
        var today = DateTime.UtcNow;
        var old = today.AddDays(-40);
        // Product id and name are the same string, so sales group under pen and ink.
        OrderItem Line(string product, int quantity, decimal total) => new() { ProductId = product, ProductName = product, Quantity = quantity, Total = total };
        foreach (var order in new[]
                 {
                     new Order { CreatedAt = today, TotalAmount = 30, Status = OrderStatus.Paid, CustomerFirstName = "Ann", CustomerLastName = "Lee", Items = [Line("pen", 3, 30)] },
                     new Order { CreatedAt = today.AddMinutes(-1), TotalAmount = 10, Status = OrderStatus.Pending, CustomerFirstName = "Bo", Items = [Line("ink", 1, 10)] },
                     new Order { CreatedAt = today.AddMinutes(-2), TotalAmount = 50, Status = OrderStatus.Canceled, Items = [Line("ink", 5, 50)] },
                     new Order { CreatedAt = old, TotalAmount = 20, Status = OrderStatus.Fulfilled, Items = [Line("pen", 2, 20)] }
                 })
            await db.GetCollection<Order>().InsertOneAsync(order);
        foreach (var day in new[] { today, today, old })
            await db.GetCollection<Customer>().InsertOneAsync(new Customer { CreatedAt = day });
        foreach (var stock in new[] { 3, 10, 11 })
            await db.GetCollection<Product>().InsertOneAsync(new Product { StockQuantity = stock });
        var dashboard = services.GetRequiredService<DashboardService>();

        var stats = await dashboard.GetDashboardStatsAsync();
        // Revenue of 60 is 30 + 10 + 20, which leaves out the cancelled 50. All four orders count
        // toward the order total. Stock of 3 or 10 counts as low and 11 does not.
        Assert.Equal((60m, 4, 3, 3, 1, 2), (stats.TotalRevenue, stats.TotalOrders, stats.TotalCustomers, stats.TotalProducts, stats.PendingOrders, stats.LowStockProducts));
        // Only today's non-cancelled orders fall in the trend, 30 + 10 = 40; the 40-day-old order
        // lies outside it.
        Assert.Equal([(today.ToString("yyyy-MM-dd"), 40m)], (await dashboard.GetRevenueTrendAsync()).Select(r => (r.Date, r.Revenue)));
        // Each status holds one of the four orders, so each is 25 percent.
        Assert.Equal([("Pending", 1, 25m), ("Paid", 1, 25m), ("Fulfilled", 1, 25m)],
            (await dashboard.GetOrderStatusBreakdownAsync()).Take(3).Select(s => (s.Status, s.Count, s.Percentage)));
        // Pen sells 3 + 2 = 5 for 50. Ink's cancelled line of 5 is left out, leaving 1 sold for
        // 10.
        Assert.Equal([("pen", 5, 50m), ("ink", 1, 10m)], (await dashboard.GetTopProductsAsync()).Select(p => (p.Name, p.QuantitySold, p.Revenue)));
        // Two customers were created today; the third, 40 days old, falls outside the 7-day
        // window.
        Assert.Equal([(today.ToString("yyyy-MM-dd"), 2)], (await dashboard.GetCustomerGrowthAsync(7)).Select(g => (g.Date, g.NewCustomers)));
        // Newest first, with the status expected as its numeric value in a string.
        Assert.Equal([("Ann Lee", 30m, "1"), ("Bo", 10m, "0")], (await dashboard.GetRecentOrdersAsync(2)).Select(o => (o.CustomerName, o.TotalAmount, o.Status)));
        var analytics = await dashboard.GetAnalyticsAsync();
        // The average of 20 is the revenue of 60 over the three non-cancelled orders.
        Assert.Equal((4L, 60m, 1, 1, 20m), (analytics.TotalOrders, analytics.TotalRevenue, analytics.PendingOrders, analytics.CancelledOrders, analytics.AverageOrderValue));
    }
}
