/*
 * Returns a campaign's analytics as a list of CampaignAnalyticsDataPoint entries, empty by
 * default, within a period; Granularity is free text, so this type fixes no set of accepted
 * values.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A campaign's analytics over time at one granularity.</summary>
public class CampaignTimeSeriesAnalyticsResponse
{
    public string CampaignId { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    public string Granularity { get; set; } = string.Empty;
    public List<CampaignAnalyticsDataPoint> DataPoints { get; set; } = [];
    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }
}
