/*
 * Holds a user's role and four permission lists (role, granted, revoked and effective), each
 * started empty; nothing here derives one list from another.
 */
using TorroZo.Common.Platform;
using TorroZo.Common.Platform.Security;

namespace TorroZo.Services.Platform.Security;

public class UserPermissionBreakdown
{
    public PlatformRole     Role                 { get; set; }
    public List<Permission> RolePermissions      { get; set; } = new();
    public List<Permission> GrantedPermissions   { get; set; } = new();
    public List<Permission> RevokedPermissions   { get; set; } = new();
    public List<Permission> EffectivePermissions { get; set; } = new();
}
