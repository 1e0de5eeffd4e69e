namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>One point of a campaign's analytics time series.</summary>
public class CampaignAnalyticsDataPoint
{
}
