/*
 * Keyed counters for rate limiting. An increment within a window may return null, while a plain
 * read returns a count.
 */
namespace TorroZo.Services.Platform.Security.RateLimiting;

public interface IRateLimitCounterStore
{
    Task<long?> IncrementAsync(string key, TimeSpan window);

    Task<long> GetAsync(string key);

    Task<int> GetTtlSecondsAsync(string key);
}
