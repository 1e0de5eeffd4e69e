/*
 * Contract for one sales channel's adapter: each call is given the channel's API config (base URL,
 * credentials, timeout, headers), so the config travels with the call, not the adapter.
 */
namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>Publishes products to one sales channel's API.</summary>
public interface IProductFeedAdapter
{
    /// <summary>
    /// The ProductFeedType channel this adapter serves.
    /// </summary>
    ProductFeedType SupportedPlatform { get; }

    string AdapterName { get; }

    /// <summary>
    /// The category map is optional and defaults to null.
    /// </summary>
    Task<ProductFeedPublishResult> PublishProductAsync(ProductFeedApiConfig apiConfig, ProductFeedProductData product,
        ProductFeedCategoryMap? categoryMapping = null);

    Task<ProductFeedOperationResult> RemoveProductAsync(ProductFeedApiConfig apiConfig, string platformProductId);

    Task<ProductFeedOperationResult> UpdateInventoryAsync(ProductFeedApiConfig apiConfig, ProductFeedInventoryUpdate inventoryUpdate);

    Task<ProductFeedOperationResult> UpdatePriceAsync(ProductFeedApiConfig apiConfig, ProductFeedPriceUpdate priceUpdate);
}
