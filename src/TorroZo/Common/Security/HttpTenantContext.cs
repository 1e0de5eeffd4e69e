using Microsoft.AspNetCore.Http;

namespace TorroZo.Common.Security;

/// <summary>
/// The tenant of the current request: the caller's <c>tenant_id</c> claim, and its <c>sub</c>
/// claim as the user. Outside a request there is neither.
/// </summary>
public class HttpTenantContext : ITenantContext
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public HttpTenantContext(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public string? TenantId => _httpContextAccessor.HttpContext?.User.FindFirst("tenant_id")?.Value;

    public string? UserId => _httpContextAccessor.HttpContext?.User.FindFirst("sub")?.Value;

    public bool IsValid => !string.IsNullOrWhiteSpace(TenantId);
}
