namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>The outcome of authenticating with a channel's API.</summary>
public class ProductFeedAuthResult
{
    public bool Success { get; set; }

    public bool IsAuthenticated { get; set; }

    public string? AccessToken { get; set; }

    public DateTime? TokenExpiresAt { get; set; }

    public string? ErrorMessage { get; set; }

    public string? ErrorCode { get; set; }
}
