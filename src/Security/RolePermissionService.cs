/*
 * Resolves the permission set for a tenant and a list of role names, caching it in process memory
 * for five minutes, and answers single-permission checks against that set. A permission matches
 * exactly, ignoring case, or through a "domain:*" wildcard or the global "admin:*".
 */
using TorroZo.Common.Security;
using TorroZo.Data.Platform.Biz.Roles;
using Microsoft.Extensions.Caching.Memory;

namespace TorroZo.Services.Platform.Security;

public class RolePermissionService : IRolePermissionService, IScopedService
{
    private readonly IMemoryCache    _cache;
    private readonly RoleRepository  _roleRepository;

    public RolePermissionService(RoleRepository roleRepository, IMemoryCache cache)
    {
        _roleRepository = roleRepository;
        _cache          = cache;
    }

    public async Task<IReadOnlySet<string>> GetPermissionsAsync(string tenantId, IEnumerable<string> roleNames, CancellationToken cancellationToken = default)
    {
        // The key keeps the role names in the order given, so ["a","b"] and ["b","a"] are cached
        // separately; nothing here removes entries when roles change, so changes show only after
        // expiry.
        var cacheKey = $"role-permissions:{tenantId}:{string.Join(",", roleNames)}";
        if (_cache.TryGetValue<IReadOnlySet<string>>(cacheKey, out var cached))
            return cached ?? new HashSet<string>();

        // Case-insensitive, so "Orders:Read" and "orders:read" coming from different roles
        // collapse into one entry.
        var permissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var roles = await _roleRepository.GetByNamesAsync(tenantId, roleNames, cancellationToken);
        foreach (var role in roles)
            foreach (var perm in role.Permissions)
                permissions.Add(perm);

        // Cache for 5 minutes
        _cache.Set<IReadOnlySet<string>>(cacheKey, permissions, TimeSpan.FromMinutes(5));
        return permissions;
    }

    public async Task<bool> HasPermissionAsync(string tenantId, IEnumerable<string> roleNames, string permission, CancellationToken cancellationToken = default)
    {
        var permissions = await GetPermissionsAsync(tenantId, roleNames, cancellationToken);
        return permissions.Contains(permission, StringComparer.OrdinalIgnoreCase) || HasWildcardPermission(permissions, permission);
    }

    private static bool HasWildcardPermission(IEnumerable<string> permissions, string requiredPermission)
    {
        // Only two-part permissions qualify for wildcards: for "orders:read", "orders:*" or
        // "admin:*" grants access, while "orders:items:read" has three parts and gets false here.
        var parts = requiredPermission.Split(':');
        if (parts.Length != 2) return false;

        var domain = parts[0];
        return permissions.Contains($"{domain}:*", StringComparer.OrdinalIgnoreCase)
            || permissions.Contains("admin:*", StringComparer.OrdinalIgnoreCase); // global wildcard
    }
}
