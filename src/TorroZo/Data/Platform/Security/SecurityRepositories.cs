/*
 * These repositories back the permission system: the permission catalogue, permission groups,
 * per-role templates, a newest-first log of permission changes, staff impersonation rights and
 * data-protection request logs. Each one extends the platform repository base and queries only its
 * own collection; none of them calls another. Permissions, groups and templates are upserted by a
 * natural key (code or role), so a repeated upsert keeps the stored id. Permissions and
 * impersonation rights are turned off by clearing IsActive rather than being deleted, and the
 * active reads filter on that flag.
 */
using TorroZo.Common.Platform;
using TorroZo.Common.Platform.Security;

namespace TorroZo.Data.Platform.Security;

/// <summary>The permission catalogue; a deleted permission stays stored with IsActive false.</summary>
public class PermissionRepository(PlatformDb db) : PlatformRepository<Permission>(db)
{
    /// <summary>
    /// Only stored matches are returned, in store order, and inactive permissions are included. Ids
    /// with no stored permission are simply missing from the result.
    /// </summary>
    public Task<List<Permission>> GetByIdsAsync(List<DbObjectId> ids)
        => Db.GetQuery<Permission>().Where(p => ids.Contains(p.Id)).ToListAsync();

    /// <summary>
    /// Only permissions with IsActive set are returned, ordered by SortOrder.
    /// </summary>
    public Task<List<Permission>> GetAllActiveAsync()
        => Db.GetQuery<Permission>().Where(p => p.IsActive).OrderBy(p => p.SortOrder).ToListAsync();

    /// <summary>
    /// The category must match exactly; inactive permissions are left out and the rest are ordered
    /// by SortOrder.
    /// </summary>
    public Task<List<Permission>> GetByCategoryAsync(string category)
        => Db.GetQuery<Permission>().Where(p => p.IsActive && p.Category == category).OrderBy(p => p.SortOrder).ToListAsync();

    /// <summary>
    /// The module must match exactly; inactive permissions are left out and the rest are ordered by
    /// SortOrder.
    /// </summary>
    public Task<List<Permission>> GetByModuleAsync(string module)
        => Db.GetQuery<Permission>().Where(p => p.IsActive && p.Module == module).OrderBy(p => p.SortOrder).ToListAsync();

    /// <summary>
    /// Permissions with the code are counted apart from excludeId, so an edit can check its own
    /// code without matching itself. With excludeId null, every permission with the code counts,
    /// including inactive ones.
    /// </summary>
    public async Task<bool> CodeExistsAsync(string code, DbObjectId? excludeId = null)
        => await Db.GetQuery<Permission>().Where(p => p.Code == code && p.Id != excludeId).CountAsync() > 0;

    /// <summary>Stores the permission under its code, keeping the id of one already stored.</summary>
    public async Task<Permission> UpsertByCodeAsync(Permission permission)
    {
        // The code lookup ignores IsActive, so an upsert of a soft-deleted code updates that
        // record in place, and IsActive is then taken from the incoming permission.
        var existing = await Db.GetQuery<Permission>().Where(p => p.Code == permission.Code).FetchAsync();
        if (existing is null)
            return await CreateAsync(permission);
        // Copying the stored id and CreatedOnUtc makes the update replace the stored record while
        // keeping its creation time; every other field comes from the incoming permission.
        permission.Id = existing.Id;
        permission.CreatedOnUtc = existing.CreatedOnUtc;
        permission.ModifiedOnUtc = DateTime.UtcNow;
        await UpdateAsync(permission);
        return permission;
    }

    /// <summary>
    /// This hides the base UpdateAsync so callers get the entity back. The base method's bool
    /// result is discarded, so the permission is returned whatever that result was.
    /// </summary>
    public new async Task<Permission> UpdateAsync(Permission permission)
    {
        await base.UpdateAsync(permission);
        return permission;
    }

    /// <summary>
    /// The permission is marked inactive and ModifiedOnUtc is stamped; the method returns false for
    /// an unknown id, otherwise the base update's result. The active lists then skip the
    /// permission, but GetByIdsAsync, CodeExistsAsync and the upsert still find it.
    /// </summary>
    public async Task<bool> SoftDeleteAsync(DbObjectId id)
    {
        var permission = await GetByIdAsync(id);
        if (permission is null)
            return false;
        permission.IsActive = false;
        permission.ModifiedOnUtc = DateTime.UtcNow;
        return await base.UpdateAsync(permission);
    }
}

public class PermissionGroupRepository(PlatformDb db) : PlatformRepository<PermissionGroup>(db)
{
    /// <summary>
    /// The code is matched on any group, active or not.
    /// </summary>
    public Task<PermissionGroup?> GetByCodeAsync(string code) => Db.GetQuery<PermissionGroup>().Where(g => g.Code == code).FetchAsync();

    public Task<List<PermissionGroup>> GetAllActiveAsync()
        => Db.GetQuery<PermissionGroup>().Where(g => g.IsActive).OrderBy(g => g.SortOrder).ToListAsync();

    /// <summary>Stores the group under its code, keeping the id of one already stored.</summary>
    public async Task<PermissionGroup> UpsertByCodeAsync(PermissionGroup group)
    {
        // GetByCodeAsync ignores IsActive, so an inactive group with the code is overwritten. Only
        // the id is carried over; every other field, IsActive included, comes from the incoming
        // group.
        var existing = await GetByCodeAsync(group.Code);
        if (existing is null)
            return await CreateAsync(group);
        group.Id = existing.Id;
        return await UpdateAsync(group);
    }

    /// <summary>
    /// This returns the group it was given and discards the base update's bool result.
    /// </summary>
    public new async Task<PermissionGroup> UpdateAsync(PermissionGroup group)
    {
        await base.UpdateAsync(group);
        return group;
    }
}

public class RolePermissionTemplateRepository(PlatformDb db) : PlatformRepository<RolePermissionTemplate>(db)
{
    /// <summary>
    /// Only an active template is matched, so a role whose stored template is inactive gives null.
    /// </summary>
    public Task<RolePermissionTemplate?> GetByRoleAsync(PlatformRole role)
        => Db.GetQuery<RolePermissionTemplate>().Where(t => t.Role == role && t.IsActive).FetchAsync();

    public Task<List<RolePermissionTemplate>> GetAllActiveAsync()
        => Db.GetQuery<RolePermissionTemplate>().Where(t => t.IsActive).ToListAsync();

    /// <summary>Stores the template as the one of its role, replacing any stored before.</summary>
    public async Task<RolePermissionTemplate> UpsertByRoleAsync(RolePermissionTemplate template)
    {
        // The role lookup ignores IsActive, so an inactive template is replaced and takes the
        // incoming IsActive.
        var existing = await Db.GetQuery<RolePermissionTemplate>().Where(t => t.Role == template.Role).FetchAsync();
        if (existing is null)
            return await CreateAsync(template);
        // Keeping the stored id and CreatedOnUtc turns the write into a replacement of that
        // template.
        template.Id = existing.Id;
        template.CreatedOnUtc = existing.CreatedOnUtc;
        template.ModifiedOnUtc = DateTime.UtcNow;
        return await UpdateAsync(template);
    }

    /// <summary>
    /// This returns the template it was given, whatever the base update reports.
    /// </summary>
    public new async Task<RolePermissionTemplate> UpdateAsync(RolePermissionTemplate template)
    {
        await base.UpdateAsync(template);
        return template;
    }
}

/// <summary>Permission changes, newest first.</summary>
public class PermissionAuditLogRepository(PlatformDb db) : PlatformRepository<PermissionAuditLog>(db)
{
    /// <summary>
    /// The limit and skip arguments page the newest-first log; for example, limit 20 with skip 40
    /// gives the third page of 20 entries.
    /// </summary>
    public Task<List<PermissionAuditLog>> GetByContactIdAsync(DbObjectId contactId, int limit, int skip)
        => Page(l => l.ContactId == contactId, limit, skip);

    public Task<List<PermissionAuditLog>> GetByMerchantIdAsync(DbObjectId merchantId, int limit, int skip)
        => Page(l => l.MerchantId == merchantId, limit, skip);

    /// <summary>
    /// Both ends of the date range are inclusive, and a null contact or merchant id drops that
    /// filter.
    /// </summary>
    public Task<List<PermissionAuditLog>> GetByDateRangeAsync(DateTime from, DateTime to, DbObjectId? contactId,
        DbObjectId? merchantId, int limit, int skip)
        => Page(l => l.CreatedOnUtc >= from && l.CreatedOnUtc <= to
                     && (contactId == null || l.ContactId == contactId)
                     && (merchantId == null || l.MerchantId == merchantId), limit, skip);

    /// <summary>
    /// Sorting by CreatedOnUtc descending comes before Skip and Take, so the pages follow
    /// newest-first order.
    /// </summary>
    private Task<List<PermissionAuditLog>> Page(System.Linq.Expressions.Expression<Func<PermissionAuditLog, bool>> filter, int limit, int skip)
        => Db.GetQuery<PermissionAuditLog>().Where(filter).OrderByDescending(l => l.CreatedOnUtc).Skip(skip).Take(limit).ToListAsync();
}

/// <summary>
/// Staff impersonation rights, one per staff member and merchant. A right is active while IsActive is
/// set and now lies within its validity window.
/// </summary>
public class StaffImpersonationPermissionRepository(PlatformDb db) : PlatformRepository<StaffImpersonationPermission>(db)
{
    /// <summary>The active right of the staff member for the merchant, if any.</summary>
    public async Task<StaffImpersonationPermission?> GetPermissionAsync(DbObjectId staffContactId, DbObjectId targetMerchantId)
        => (await ActiveAsync(p => p.StaffContactId == staffContactId && p.TargetMerchantId == targetMerchantId)).FirstOrDefault();

    /// <summary>Grants a right, replacing the staff member's earlier one for the same merchant.</summary>
    public async Task<StaffImpersonationPermission> GrantPermissionAsync(DbObjectId staffContactId, DbObjectId targetMerchantId,
        StaffImpersonationAccessLevel accessLevel, DbObjectId? grantedByContactId, string? reason, DateTime? validFromUtc,
        DateTime? validUntilUtc, DbObjectId? allowedTargetContactId)
    {
        // The pair's stored right is read even when it is inactive or outside its window, so a
        // grant reuses that record instead of adding a second one. When there is none, a new right
        // is built with the pair set.
        var permission = await Db.GetQuery<StaffImpersonationPermission>()
                             .Where(p => p.StaffContactId == staffContactId && p.TargetMerchantId == targetMerchantId).FetchAsync()
                         ?? new StaffImpersonationPermission { StaffContactId = staffContactId, TargetMerchantId = targetMerchantId };
        // Every grant field is overwritten, nulls included, so an omitted validity bound or target
        // contact clears the earlier value.
        permission.AccessLevel = accessLevel;
        permission.GrantedByContactId = grantedByContactId;
        permission.Reason = reason;
        permission.ValidFromUtc = validFromUtc;
        permission.ValidUntilUtc = validUntilUtc;
        permission.AllowedTargetContactId = allowedTargetContactId;
        // A grant always reactivates the right, even one that was revoked.
        permission.IsActive = true;
        // An empty id means the right was built above and never stored, so it is created; a stored
        // right is stamped and updated, and the update's result is not checked.
        if (permission.Id == DbObjectId.Empty)
            return await CreateAsync(permission);
        permission.ModifiedOnUtc = DateTime.UtcNow;
        await UpdateAsync(permission);
        return permission;
    }

    public async Task<bool> RevokePermissionAsync(DbObjectId staffContactId, DbObjectId targetMerchantId)
    {
        // Only a currently active right is found, so an inactive or out-of-window right gives
        // false and is left unchanged.
        var permission = await GetPermissionAsync(staffContactId, targetMerchantId);
        if (permission is null)
            return false;
        permission.IsActive = false;
        permission.ModifiedOnUtc = DateTime.UtcNow;
        return await UpdateAsync(permission);
    }

    public Task<List<StaffImpersonationPermission>> GetActivePermissionsForStaffAsync(DbObjectId staffContactId)
        => ActiveAsync(p => p.StaffContactId == staffContactId);

    public Task<List<StaffImpersonationPermission>> GetActivePermissionsForMerchantAsync(DbObjectId targetMerchantId)
        => ActiveAsync(p => p.TargetMerchantId == targetMerchantId);

    /// <summary>
    /// These are plain field filters with no validity-window check, so isActive true also returns
    /// rights whose window has ended or not yet started.
    /// </summary>
    public Task<List<StaffImpersonationPermission>> GetAllWithFilteringAsync(DbObjectId? staffContactId, DbObjectId? targetMerchantId,
        StaffImpersonationAccessLevel? accessLevel, bool? isActive)
        => Db.GetQuery<StaffImpersonationPermission>()
            .Where(p => (staffContactId == null || p.StaffContactId == staffContactId)
                        && (targetMerchantId == null || p.TargetMerchantId == targetMerchantId)
                        && (accessLevel == null || p.AccessLevel == accessLevel)
                        && (isActive == null || p.IsActive == isActive))
            .ToListAsync();

    /// <summary>Changes the given fields of a stored right; null when there is none.</summary>
    public async Task<StaffImpersonationPermission?> UpdatePermissionAsync(DbObjectId id, StaffImpersonationAccessLevel? accessLevel,
        string? reason, DateTime? validFromUtc, DateTime? validUntilUtc, DbObjectId? allowedTargetContactId, bool? isActive)
    {
        // A lookup by id ignores IsActive and the validity window, so a revoked or expired right
        // can be edited here.
        var permission = await GetByIdAsync(id);
        if (permission is null)
            return null;
        // Each null argument keeps the stored value, so this method cannot clear a reason, a bound
        // or the target contact; GrantPermissionAsync can.
        permission.AccessLevel = accessLevel ?? permission.AccessLevel;
        permission.Reason = reason ?? permission.Reason;
        permission.ValidFromUtc = validFromUtc ?? permission.ValidFromUtc;
        permission.ValidUntilUtc = validUntilUtc ?? permission.ValidUntilUtc;
        permission.AllowedTargetContactId = allowedTargetContactId ?? permission.AllowedTargetContactId;
        permission.IsActive = isActive ?? permission.IsActive;
        permission.ModifiedOnUtc = DateTime.UtcNow;
        // The base update's result is not checked; the changed object is returned either way.
        await UpdateAsync(permission);
        return permission;
    }

    private Task<List<StaffImpersonationPermission>> ActiveAsync(System.Linq.Expressions.Expression<Func<StaffImpersonationPermission, bool>> filter)
    {
        // The current time is read once, so both bounds are checked against the same instant. A
        // right is valid from ValidFromUtc inclusive until ValidUntilUtc exclusive, and a null
        // bound is open; with ValidUntilUtc at 12:00, a read at exactly 12:00 already excludes the
        // right.
        var now = DateTime.UtcNow;
        return Db.GetQuery<StaffImpersonationPermission>().Where(filter)
            .Where(p => p.IsActive && (p.ValidFromUtc == null || p.ValidFromUtc <= now) && (p.ValidUntilUtc == null || p.ValidUntilUtc > now))
            .ToListAsync();
    }
}

/// <summary>Data-subject requests and their outcomes.</summary>
public class DataProtectionAuditLogRepository(PlatformDb db) : PlatformRepository<DataProtectionAuditLog>(db)
{
    /// <summary>
    /// The log is written through the base UpdateAsync, and that method's result is discarded.
    /// </summary>
    public Task SaveAsync(DataProtectionAuditLog log) => UpdateAsync(log);

    /// <summary>
    /// Both ends of the range are inclusive and only the merchant's logs count.
    /// GetComplianceStatisticsAsync groups these same logs in memory, so an action with no requests
    /// is absent from its dictionary rather than zero.
    /// </summary>
    public Task<List<DataProtectionAuditLog>> GetByDateRangeAsync(DateTime from, DateTime to, DbObjectId merchantId)
        => Db.GetQuery<DataProtectionAuditLog>()
            .Where(l => l.OwnerMerchantId == merchantId && l.CreatedOnUtc >= from && l.CreatedOnUtc <= to)
            .ToListAsync();

    /// <summary>The number of requests of each action in the range.</summary>
    public async Task<Dictionary<DataProtectionAction, long>> GetComplianceStatisticsAsync(DateTime from, DateTime to, DbObjectId merchantId)
        => (await GetByDateRangeAsync(from, to, merchantId))
            .GroupBy(l => l.Action)
            .ToDictionary(g => g.Key, g => (long)g.Count());
}
