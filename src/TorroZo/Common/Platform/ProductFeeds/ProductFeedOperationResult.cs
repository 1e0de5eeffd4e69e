namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>The outcome of one product operation on a channel.</summary>
public class ProductFeedOperationResult
{
}
