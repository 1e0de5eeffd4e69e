namespace TorroZo.Common.Platform.Websites;

/// <summary>A banner's counts and its click-through rate (clicks per impression).</summary>
public class BannerAnalytics
{
    public DbObjectId BannerId { get; set; }

    public long Impressions { get; set; }

    public long Clicks { get; set; }

    public double ClickThroughRate { get; set; }
}
