namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>How to reach one channel's API: its base URL, credentials, timeout and headers.</summary>
public class ProductFeedApiConfig
{
    public string BaseUrl { get; set; } = string.Empty;

    public ProductFeedAuthConfig AuthConfig { get; set; } = new();

    public int TimeoutSeconds { get; set; } = 30;

    public string UserAgent { get; set; } = "TorroZo";

    public Dictionary<string, string> CustomHeaders { get; set; } = new();
}
