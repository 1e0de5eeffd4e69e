namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A channel API's rate limit as it stands.</summary>
public class ProductFeedRateLimitInfo
{
}
