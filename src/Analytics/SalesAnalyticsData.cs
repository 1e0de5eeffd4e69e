/*
 * Holds dashboard sales figures: revenue totals plus lists of dated trend points and per-channel
 * revenue.
 */
namespace TorroZo.Services.Platform.Analytics;

public class SalesAnalyticsData
{
    public decimal TotalRevenue { get; set; }
    public decimal RevenueGrowth { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so callers can add or iterate directly.
    /// </summary>
    public List<SalesTrendData> SalesTrends { get; set; } = new();
    public List<RevenueChannelData> TopRevenueChannels { get; set; } = new();
}

public class SalesTrendData
{
    public DateTime Date { get; set; }
    public decimal Revenue { get; set; }
    public int Orders { get; set; }
}

public class RevenueChannelData
{
    public string Channel { get; set; } = string.Empty;
    public decimal Revenue { get; set; }
    public decimal Percentage { get; set; }
}
