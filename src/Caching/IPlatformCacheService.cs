/*
 * Async cache contract for reference types; CustomerService uses GetOrSetAsync for read-through,
 * SetAsync to prime entries and RemoveAsync to evict them.
 */
namespace TorroZo.Services.Platform.Caching;

public interface IPlatformCacheService
{
    Task<T?> GetOrSetAsync<T>(string key, Func<Task<T?>> factory, TimeSpan? expiry = null) where T : class;
    Task<T?> GetAsync<T>(string key) where T : class;
    Task SetAsync<T>(string key, T value, TimeSpan? expiry = null) where T : class;
    Task RemoveAsync(string key);
}
