namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A channel API's access token and its expiry.</summary>
public class ProductFeedAuthConfig
{
    public string? AccessToken { get; set; }

    public DateTime? TokenExpiresAt { get; set; }
}
