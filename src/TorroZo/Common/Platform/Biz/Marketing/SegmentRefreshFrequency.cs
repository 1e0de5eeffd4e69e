namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>How often a dynamic segment's count is refreshed.</summary>
public enum SegmentRefreshFrequency
{
    Hourly,
    Daily,
    Weekly,
    Monthly
}
