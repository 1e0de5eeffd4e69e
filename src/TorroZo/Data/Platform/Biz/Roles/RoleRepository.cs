using TorroZo.Biz.Roles;

namespace TorroZo.Data.Platform.Biz.Roles;

/// <summary>The tenant's roles, looked up by name for their permissions.</summary>
public class RoleRepository(PlatformDb db) : TorroZo.Data.Platform.RoleRepository(db)
{
    /// <summary>The tenant's roles (Region) of the given names.</summary>
    public async Task<IEnumerable<Role>> GetByNamesAsync(string tenantId, IEnumerable<string> roleNames, CancellationToken cancellationToken = default)
    {
        var names = roleNames.ToList();
        return await Db.GetQuery<Role>().Where(r => r.Region == tenantId && names.Contains(r.Name)).ToListAsync();
    }
}
