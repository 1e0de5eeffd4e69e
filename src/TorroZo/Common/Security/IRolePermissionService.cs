namespace TorroZo.Common.Security;

/// <summary>The permissions a tenant's roles carry, and whether they include one.</summary>
public interface IRolePermissionService
{
    Task<IReadOnlySet<string>> GetPermissionsAsync(string tenantId, IEnumerable<string> roleNames, CancellationToken cancellationToken = default);

    Task<bool> HasPermissionAsync(string tenantId, IEnumerable<string> roleNames, string permission, CancellationToken cancellationToken = default);
}
