namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>What a product optimisation improves.</summary>
public enum ProductOptimizationType
{
    Title,
    Description,
    Keywords
}
