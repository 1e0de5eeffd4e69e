/*
 * Builds the executive dashboard and the revenue attribution responses from fixed figures set in
 * code. The merchant id, the dates and the other request fields do not change the numbers. The
 * only inputs used are the period bounds, which are echoed back, and the attribution model name.
 */
namespace TorroZo.Services.Platform.Biz.Marketing;

using Common.Platform.Biz.Marketing;

/// <summary>
/// Service for executive dashboard and revenue attribution
/// </summary>
public class ExecutiveDashboardService : IOEliteService
{
    /// <summary>
    /// Get executive dashboard overview
    /// </summary>
    public async Task<ExecutiveDashboardResponse> GetDashboardAsync(
        DbObjectId merchantId, DateTime? startDate, DateTime? endDate)
    {
        // Nothing is awaited here; this line only keeps the method asynchronous to match its Task
        // return type.
        await Task.CompletedTask;
        
        // The figures agree with each other. ROI 4.0 is (125000 − 25000) / 25000, and
        // ConversionRate 0.30 is 375 / 1250. AverageOrderValue 333.33 is 125000 / 375, and
        // CustomerAcquisitionCost 66.67 is 25000 / 375.
        var response = new ExecutiveDashboardResponse
        {
            TotalRevenue = 125000m,
            MarketingSpend = 25000m,
            ROI = 4.0m,
            TotalCampaigns = 15,
            ActiveCampaigns = 8,
            TotalLeads = 1250,
            ConvertedLeads = 375,
            ConversionRate = 0.30m,
            AverageOrderValue = 333.33m,
            CustomerAcquisitionCost = 66.67m,
            CustomerLifetimeValue = 1500m,
            TopPerformingCampaigns = new List<TopCampaignMetric>
            {
                new()
                {
                    CampaignId = "1",
                    CampaignName = "Summer Sale",
                    Revenue = 50000,
                    ROI = 5.0m,
                    Conversions = 150
                }
            },
            ChannelPerformance = new List<ChannelPerformance>
            {
                new()
                {
                    // The channel ROI works the same way: (40000 − 5000) / 5000 = 7.0.
                    Channel = "Email",
                    Revenue = 40000,
                    Spend = 5000,
                    ROI = 7.0m,
                    Conversions = 120
                }
            },
            PeriodStart = startDate ?? DateTime.UtcNow.AddDays(-30),
            PeriodEnd = endDate ?? DateTime.UtcNow
        };

        return response;
    }

    /// <summary>
    /// Get revenue attribution breakdown
    /// </summary>
    public async Task<RevenueAttributionResponse> GetRevenueAttributionAsync(
        DbObjectId merchantId, RevenueAttributionRequest request)
    {
        await Task.CompletedTask;
        
        // The model name defaults to "last-touch" when the request leaves it null. It is echoed
        // back without changing the figures.
        var response = new RevenueAttributionResponse
        {
            TotalRevenue = 125000m,
            AttributionModel = request.AttributionModel ?? "last-touch",
            CampaignAttributions = new List<CampaignAttribution>
            {
                new()
                {
                    // The percentages are shares of the 125000 total: 50000 is 40% and the 40000
                    // email share is 32%.
                    CampaignId = "1",
                    CampaignName = "Summer Sale",
                    AttributedRevenue = 50000,
                    AttributionPercentage = 40m,
                    Conversions = 150
                }
            },
            ChannelAttributions = new List<ChannelAttribution>
            {
                new()
                {
                    Channel = "Email",
                    AttributedRevenue = 40000,
                    AttributionPercentage = 32m
                }
            },
            TouchpointAttributions = new List<TouchpointAttribution>
            {
                new()
                {
                    TouchpointType = "Email Click",
                    TouchpointCount = 450,
                    AttributedRevenue = 40000
                }
            }
        };

        return response;
    }
}
