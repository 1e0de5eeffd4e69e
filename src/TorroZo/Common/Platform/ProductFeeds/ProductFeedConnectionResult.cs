namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>The outcome of a connection test to a channel's API.</summary>
public class ProductFeedConnectionResult
{
    public bool Success { get; set; }

    public bool CanConnect { get; set; }

    public TimeSpan ResponseTime { get; set; }

    public TimeSpan ProcessingTime { get; set; }

    public string? ErrorMessage { get; set; }

    public string? ErrorCode { get; set; }
}
