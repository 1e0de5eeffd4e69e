/*
 * Turns stored per-campaign analytics records into responses scoped to one merchant, passing
 * merchantId on every repository call. Summary and comparison responses join each analytics record
 * with its campaign record to get the campaign name. The detail response copies the full record
 * through MapToDetailResponse. The merchant overview aggregates all matching records. Rates and
 * ROI are copied as stored, except in the overview, which averages them across campaigns.
 */
using TorroZo.Common.Platform.Biz.Marketing;
using TorroZo.Data.Platform.Biz.Marketing;
using TorroZo.Data.Platform.Biz.Campaigns;

namespace TorroZo.Services.Platform.Biz.Marketing;

/// <summary>
/// Service for campaign analytics operations
/// </summary>
public class CampaignAnalyticsService : IOEliteService
{
    /// <summary>
    /// Source of analytics records. Campaign names and creation times come from _campaignRepository
    /// instead.
    /// </summary>
    private readonly CampaignAnalyticsRepository _repository;
    private readonly CampaignRepository _campaignRepository;
    
    /// <summary>
    /// Both repositories are kept for the service's lifetime, and every query goes through them.
    /// </summary>
    public CampaignAnalyticsService(
        TorroZo.Common.Platform.Global.PlatformAppConfig platformAppConfig,
        CampaignAnalyticsRepository repository,
        CampaignRepository campaignRepository)
    {
        _repository = repository;
        _campaignRepository = campaignRepository;
    }

    /// <summary>
    /// Get analytics summary for a campaign
    /// </summary>
    public async Task<CampaignAnalyticsSummaryResponse?> GetCampaignAnalyticsAsync(
        DbObjectId campaignId,
        DbObjectId merchantId)
    {
        // The campaign is loaded first because the response needs its name. If it is missing, null
        // is returned before analytics is queried.
        var campaign = await _campaignRepository.GetByIdAsync(campaignId, merchantId);
        if (campaign == null)
            return null;

        var analytics = await _repository.GetByCampaignIdAsync(campaignId, merchantId);
        
        // Counters and rates keep their default values here, and the period runs from the
        // campaign's creation to now.
        if (analytics == null)
        {
            // Return empty analytics if none exist yet
            return new CampaignAnalyticsSummaryResponse
            {
                CampaignId = campaignId.ToString(),
                CampaignName = campaign.Name,
                PeriodStartUtc = campaign.CreatedOnUtc,
                PeriodEndUtc = DateTime.UtcNow
            };
        }

        // CampaignId is taken from the analytics record, while the name comes from the campaign
        // loaded above.
        return new CampaignAnalyticsSummaryResponse
        {
            CampaignId = analytics.CampaignId.ToString(),
            CampaignName = campaign.Name,
            EmailsSent = analytics.EmailsSent,
            EmailsDelivered = analytics.EmailsDelivered,
            UniqueOpens = analytics.UniqueOpens,
            UniqueClicks = analytics.UniqueClicks,
            Unsubscribes = analytics.Unsubscribes,
            DeliveryRate = analytics.DeliveryRate,
            OpenRate = analytics.OpenRate,
            ClickRate = analytics.ClickRate,
            ClickToOpenRate = analytics.ClickToOpenRate,
            ConversionRate = analytics.ConversionRate,
            Conversions = analytics.Conversions,
            TotalRevenue = analytics.TotalRevenue,
            AverageOrderValue = analytics.AverageOrderValue,
            ROI = analytics.ROI,
            PeriodStartUtc = analytics.PeriodStartUtc,
            PeriodEndUtc = analytics.PeriodEndUtc
        };
    }

    /// <summary>
    /// Get detailed analytics for a campaign
    /// </summary>
    public async Task<CampaignAnalyticsDetailResponse?> GetCampaignAnalyticsDetailAsync(
        DbObjectId campaignId,
        DbObjectId merchantId)
    {
        // No campaign lookup happens here, so null means only that no analytics record matched
        // this campaign and merchant.
        var analytics = await _repository.GetByCampaignIdAsync(campaignId, merchantId);
        
        if (analytics == null)
            return null;

        return MapToDetailResponse(analytics);
    }

    /// <summary>
    /// Compare multiple campaigns' performance
    /// </summary>
    public async Task<CampaignPerformanceComparisonResponse> CompareCampaignsAsync(
        DbObjectId merchantId,
        CampaignPerformanceComparisonRequest request)
    {
        // Request ids arrive as strings and are converted to DbObjectId before the batch query.
        var campaignIds = request.CampaignIds.Select(id => new DbObjectId(id)).ToList();
        var analytics = await _repository.GetByCampaignIdsAsync(campaignIds, merchantId);

        var campaigns = new List<CampaignAnalyticsSummaryResponse>();

        // The campaign name is fetched with one query per record. Records whose campaign is not
        // found for this merchant are dropped, so Campaigns can hold fewer entries than
        // CampaignIds, and the order follows what GetByCampaignIdsAsync returns.
        foreach (var analytic in analytics)
        {
            var campaign = await _campaignRepository.GetByIdAsync(analytic.CampaignId, merchantId);
            if (campaign != null)
            {
                campaigns.Add(new CampaignAnalyticsSummaryResponse
                {
                    CampaignId = analytic.CampaignId.ToString(),
                    CampaignName = campaign.Name,
                    EmailsSent = analytic.EmailsSent,
                    EmailsDelivered = analytic.EmailsDelivered,
                    UniqueOpens = analytic.UniqueOpens,
                    UniqueClicks = analytic.UniqueClicks,
                    Unsubscribes = analytic.Unsubscribes,
                    DeliveryRate = analytic.DeliveryRate,
                    OpenRate = analytic.OpenRate,
                    ClickRate = analytic.ClickRate,
                    ClickToOpenRate = analytic.ClickToOpenRate,
                    ConversionRate = analytic.ConversionRate,
                    Conversions = analytic.Conversions,
                    TotalRevenue = analytic.TotalRevenue,
                    AverageOrderValue = analytic.AverageOrderValue,
                    ROI = analytic.ROI,
                    PeriodStartUtc = analytic.PeriodStartUtc,
                    PeriodEndUtc = analytic.PeriodEndUtc
                });
            }
        }

        // The period defaults to the last 30 days when no dates are given. These dates are only
        // echoed back, since the analytics query above was not given them.
        return new CampaignPerformanceComparisonResponse
        {
            Campaigns = campaigns,
            ComparisonPeriodStart = request.StartDateUtc ?? DateTime.UtcNow.AddDays(-30),
            ComparisonPeriodEnd = request.EndDateUtc ?? DateTime.UtcNow
        };
    }

    /// <summary>
    /// Get time-series analytics for a campaign
    /// </summary>
    public async Task<CampaignTimeSeriesAnalyticsResponse> GetTimeSeriesAnalyticsAsync(
        DbObjectId campaignId,
        DbObjectId merchantId,
        string granularity = "daily")
    {
        // Unlike the summary method, a missing campaign throws ArgumentException here rather than
        // returning null, so callers must catch it.
        var campaign = await _campaignRepository.GetByIdAsync(campaignId, merchantId);
        if (campaign == null)
            throw new ArgumentException("Campaign not found");

        // granularity is echoed exactly as passed, and the period spans from campaign creation to
        // now.
        return new CampaignTimeSeriesAnalyticsResponse
        {
            CampaignId = campaignId.ToString(),
            CampaignName = campaign.Name,
            Granularity = granularity,
            DataPoints = [],
            PeriodStartUtc = campaign.CreatedOnUtc,
            PeriodEndUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Get merchant-wide campaign analytics overview
    /// </summary>
    public async Task<MerchantAnalyticsOverviewResponse> GetMerchantOverviewAsync(
        DbObjectId merchantId,
        DateTime? startDate = null,
        DateTime? endDate = null)
    {
        // startDate and endDate go to the repository as given, nulls included. The defaults below
        // only affect the period reported back.
        var analytics = await _repository.GetByMerchantAsync(merchantId, startDate, endDate);

        // TotalCampaigns counts all records, while ActiveCampaigns counts only those with at least
        // one email sent. Averages are plain means per campaign, not weighted by volume: open
        // rates of 0.2 and 0.4 give 0.3 whatever each campaign sent. The Any checks return 0 for
        // an empty list because Average throws on an empty sequence. An absent startDate reports
        // one month back.
        return new MerchantAnalyticsOverviewResponse
        {
            TotalCampaigns = analytics.Count,
            ActiveCampaigns = analytics.Count(a => a.EmailsSent > 0),
            TotalEmailsSent = analytics.Sum(a => a.EmailsSent),
            TotalConversions = analytics.Sum(a => a.Conversions),
            TotalRevenue = analytics.Sum(a => a.TotalRevenue),
            AverageOpenRate = analytics.Any() ? analytics.Average(a => a.OpenRate) : 0,
            AverageClickRate = analytics.Any() ? analytics.Average(a => a.ClickRate) : 0,
            AverageConversionRate = analytics.Any() ? analytics.Average(a => a.ConversionRate) : 0,
            AverageROI = analytics.Any() ? analytics.Average(a => a.ROI) : 0,
            PeriodStartUtc = startDate ?? DateTime.UtcNow.AddMonths(-1),
            PeriodEndUtc = endDate ?? DateTime.UtcNow
        };
    }

    #region Private Methods

    /// <summary>
    /// Copies every field one-to-one. Ids become strings, and the device, client and geographic
    /// breakdowns pass through as unparsed JSON strings.
    /// </summary>
    private CampaignAnalyticsDetailResponse MapToDetailResponse(CampaignAnalytics analytics)
    {
        return new CampaignAnalyticsDetailResponse
        {
            Id = analytics.Id.ToString(),
            CampaignId = analytics.CampaignId.ToString(),
            PeriodStartUtc = analytics.PeriodStartUtc,
            PeriodEndUtc = analytics.PeriodEndUtc,
            EmailsSent = analytics.EmailsSent,
            EmailsDelivered = analytics.EmailsDelivered,
            EmailsBounced = analytics.EmailsBounced,
            EmailsOpened = analytics.EmailsOpened,
            UniqueOpens = analytics.UniqueOpens,
            EmailsClicked = analytics.EmailsClicked,
            UniqueClicks = analytics.UniqueClicks,
            Unsubscribes = analytics.Unsubscribes,
            SpamComplaints = analytics.SpamComplaints,
            TotalEngagements = analytics.TotalEngagements,
            UniqueEngagements = analytics.UniqueEngagements,
            Conversions = analytics.Conversions,
            UniqueConversions = analytics.UniqueConversions,
            ConversionValue = analytics.ConversionValue,
            ConversionCurrencyCode = analytics.ConversionCurrencyCode,
            TotalRevenue = analytics.TotalRevenue,
            AverageOrderValue = analytics.AverageOrderValue,
            OrdersGenerated = analytics.OrdersGenerated,
            DeliveryRate = analytics.DeliveryRate,
            OpenRate = analytics.OpenRate,
            ClickRate = analytics.ClickRate,
            ClickToOpenRate = analytics.ClickToOpenRate,
            ConversionRate = analytics.ConversionRate,
            BounceRate = analytics.BounceRate,
            UnsubscribeRate = analytics.UnsubscribeRate,
            CampaignCost = analytics.CampaignCost,
            ROI = analytics.ROI,
            DeviceBreakdownJson = analytics.DeviceBreakdownJson,
            EmailClientBreakdownJson = analytics.EmailClientBreakdownJson,
            GeographicBreakdownJson = analytics.GeographicBreakdownJson,
            CreatedOnUtc = analytics.CreatedOnUtc,
            UpdatedOnUtc = analytics.UpdatedOnUtc
        };
    }

    #endregion
}
