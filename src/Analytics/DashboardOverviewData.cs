/*
 * Plain data holders for a dashboard overview: one root object groups sales, order, customer and
 * inventory figures with an update timestamp.
 */
namespace TorroZo.Services.Platform.Analytics;

public class DashboardOverviewData
{
    /// <summary>
    /// Each section starts as its own empty instance, so a new overview can be filled or read
    /// without null checks.
    /// </summary>
    public SalesAnalyticsData Sales { get; set; } = new();
    public OrderMetricsData Orders { get; set; } = new();
    public CustomerMetricsData Customers { get; set; } = new();
    public InventoryMetricsData Inventory { get; set; } = new();
    /// <summary>
    /// Left unset, this is DateTime.MinValue, and nothing here forces its Kind to UTC.
    /// </summary>
    public DateTime LastUpdatedUtc { get; set; }
}

public class OrderMetricsData
{
    public int TodayOrders { get; set; }
    public int MonthlyOrders { get; set; }
    public int YearlyOrders { get; set; }
    public decimal OrdersGrowth { get; set; }
    public decimal AverageOrderValue { get; set; }
}

public class CustomerMetricsData
{
    public int TotalCustomers { get; set; }
    public int NewCustomersToday { get; set; }
    public int NewCustomersThisMonth { get; set; }
    public decimal CustomerGrowth { get; set; }
    public int ActiveCustomers { get; set; }
}

public class InventoryMetricsData
{
    public int TotalProducts { get; set; }
    public int LowStockAlerts { get; set; }
    public int OutOfStockItems { get; set; }
    public decimal InventoryValue { get; set; }
}
