/*
 * Per-type cache policy contract: building keys, registering and reading time-to-live values,
 * naming entities, and invalidating entries.
 */
namespace TorroZo.Services.Platform.Caching;

public interface ICacheStrategy
{
    string GetKey<T>(params string[] keyParts);
    TimeSpan GetTtl<T>();
    Task InvalidateAsync<T>(string partialKey);
    Task InvalidateAllAsync<T>();
    void RegisterTtl<T>(TimeSpan ttl);
    string GetEntityName<T>();
}
