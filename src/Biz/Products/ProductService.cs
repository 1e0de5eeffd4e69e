/*
 * Serves product reads through a cache placed in front of the repository and evicts cache entries
 * on writes. Single-product lookups use a per-ID key with a 15-minute expiry and load from the
 * repository only on a miss; lists and counts always go to the repository. Successful updates and
 * deletes evict the per-ID key so the next read reloads, and create adds nothing to the cache.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Products;
using TorroZo.Data.Platform;
using TorroZo.Services.Platform.Caching;

namespace TorroZo.Services.Platform.Biz.Products;

public class ProductService : IScopedService, IOEliteService
{
    private readonly IProductRepository _repository;
    private readonly IPlatformCacheService _cache;
    private readonly ILogger<ProductService> _logger;

    public ProductService(
        IProductRepository repository, 
        IPlatformCacheService cache,
        ILogger<ProductService> logger)
    {
        _repository = repository;
        _cache = cache;
        _logger = logger;
    }

    public async Task<Product?> GetByIdAsync(string id)
    {
        // The loader lambda runs only when the key is absent; it logs the miss and returns the
        // repository result, including null.
        return await _cache.GetOrSetAsync(
            CacheKeys.ProductByIdKey(id),
            async () =>
            {
                _logger.LogDebug("Cache miss for product {ProductId}, fetching from database", id);
                return await _repository.GetByIdAsync(id);
            },
            expiry: TimeSpan.FromMinutes(15));
    }

    public async Task<List<Product>> ListAsync(int page = 1, int pageSize = 20, string? search = null, string? categoryId = null)
    {
        // Don't cache list queries as they're too dynamic
        return await _repository.ListAsync(page, pageSize, search, categoryId);
    }

    public async Task<Product?> CreateAsync(Product product)
    {
        return await _repository.CreateAsync(product);
    }

    public async Task<bool> UpdateAsync(Product product)
    {
        var result = await _repository.UpdateAsync(product);
        
        // Invalidate cache on update
        if (result)
        {
            // Eviction happens only after a true result, so a failed update leaves any cached copy
            // in place until its 15-minute expiry.
            await _cache.RemoveAsync(CacheKeys.ProductByIdKey(product.Id.ToString()));
        }
        
        return result;
    }

    public async Task<bool> DeleteAsync(string id)
    {
        var result = await _repository.DeleteAsync(id);
        
        // Invalidate cache on delete
        if (result)
        {
            // Evicting the ID key after a successful delete keeps GetByIdAsync from serving the
            // removed product from the cache.
            await _cache.RemoveAsync(CacheKeys.ProductByIdKey(id));
        }
        
        return result;
    }

    public async Task<int> CountAsync(string? search = null, string? categoryId = null)
    {
        return await _repository.CountAsync(search, categoryId);
    }
}
