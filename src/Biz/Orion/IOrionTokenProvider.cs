/*
 * Supplies an Orion access token, which may be null, and lets callers invalidate it.
 */
namespace TorroZo.Services.Platform.Biz.Orion;

public interface IOrionTokenProvider
{
    Task<string?> GetTokenAsync(CancellationToken cancellationToken = default);
    void InvalidateToken();
}
