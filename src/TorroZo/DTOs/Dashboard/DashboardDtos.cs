namespace TorroZo.DTOs.Dashboard;

/// <summary>The dashboard's headline figures.</summary>
public class DashboardStatsDto
{
    public decimal TotalRevenue { get; set; }
    public int TotalOrders { get; set; }
    public int TotalCustomers { get; set; }
    public int TotalProducts { get; set; }
    public int PendingOrders { get; set; }
    public int LowStockProducts { get; set; }
}

/// <summary>A day's revenue (date as yyyy-MM-dd).</summary>
public class RevenueTrendDto
{
    public string Date { get; set; } = string.Empty;
    public decimal Revenue { get; set; }
}

/// <summary>How many orders have one status, and their share in percent.</summary>
public class OrderStatusBreakdownDto
{
    public string Status { get; set; } = string.Empty;
    public int Count { get; set; }
    public decimal Percentage { get; set; }
}

/// <summary>A best-selling product.</summary>
public class TopProductsDto
{
    public string ProductId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int QuantitySold { get; set; }
    public decimal Revenue { get; set; }
}

/// <summary>A day's new customers (date as yyyy-MM-dd).</summary>
public class CustomerGrowthDto
{
    public string Date { get; set; } = string.Empty;
    public int NewCustomers { get; set; }
}

/// <summary>A recent order as the dashboard lists it.</summary>
public class DashboardOrderDto
{
    public string Id { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public decimal TotalAmount { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Status { get; set; } = string.Empty;
}

/// <summary>Order counts, revenue and the average order value.</summary>
public class DashboardAnalyticsDto
{
    public long TotalOrders { get; set; }
    public decimal TotalRevenue { get; set; }
    public int PendingOrders { get; set; }
    public int CancelledOrders { get; set; }
    public decimal AverageOrderValue { get; set; }
}
