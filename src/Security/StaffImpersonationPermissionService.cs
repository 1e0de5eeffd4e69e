/*
 * Service for staff impersonation permissions, each tied to a staff contact and a target merchant.
 * Most methods pass their arguments straight to StaffImpersonationPermissionRepository and return
 * its result. Two methods add their own logic: BulkGrantPermissionsAsync grants each
 * staff-merchant pair in turn, and HasAnyImpersonationPermissionsAsync filters a staff member's
 * active permissions by access level.
 */
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform.Security;

namespace TorroZo.Services.Platform.Security;

public class StaffImpersonationPermissionService : IOEliteService
{
    private readonly StaffImpersonationPermissionRepository _permissionRepository;

    public StaffImpersonationPermissionService(StaffImpersonationPermissionRepository permissionRepository)
    {
        _permissionRepository = permissionRepository;
    }

    /// <summary>
    /// A null result means the repository found no permission for this staff and merchant pair.
    /// </summary>
    public async Task<StaffImpersonationPermission?> CheckImpersonationPermissionAsync(DbObjectId staffContactId,
        DbObjectId                                          targetMerchantId)
    {
        return await _permissionRepository.GetPermissionAsync(staffContactId, targetMerchantId);
    }

    /// <summary>
    /// Optional arguments are forwarded unchanged, so the repository decides how null validity
    /// bounds or a null allowedTargetContactId are stored.
    /// </summary>
    public async Task<StaffImpersonationPermission> GrantPermissionAsync(DbObjectId staffContactId,
        DbObjectId targetMerchantId, StaffImpersonationAccessLevel accessLevel,
        DbObjectId? grantedByContactId = null, string? reason = null, DateTime? validFromUtc = null,
        DateTime? validUntilUtc = null, DbObjectId? allowedTargetContactId = null)
    {
        return await _permissionRepository.GrantPermissionAsync(staffContactId, targetMerchantId, accessLevel,
            grantedByContactId, reason, validFromUtc, validUntilUtc, allowedTargetContactId);
    }

    public async Task<bool> RevokePermissionAsync(DbObjectId staffContactId, DbObjectId targetMerchantId)
    {
        return await _permissionRepository.RevokePermissionAsync(staffContactId, targetMerchantId);
    }

    public async Task<List<StaffImpersonationPermission>> GetStaffPermissionsAsync(DbObjectId staffContactId)
    {
        return await _permissionRepository.GetActivePermissionsForStaffAsync(staffContactId);
    }

    public async Task<List<StaffImpersonationPermission>> GetMerchantPermissionsAsync(DbObjectId targetMerchantId)
    {
        return await _permissionRepository.GetActivePermissionsForMerchantAsync(targetMerchantId);
    }

    /// <summary>
    /// Grants every combination of the two lists one at a time, awaiting each call, in staff-major
    /// order; for example, 3 staff and 2 merchants give 6 grants. If any grant throws, earlier
    /// grants remain in place and no list is returned. allowedTargetContactId is not passed, so
    /// each grant gets its default of null. An empty input list gives an empty result.
    /// </summary>
    public async Task<List<StaffImpersonationPermission>> BulkGrantPermissionsAsync(List<DbObjectId> staffContactIds,
        List<DbObjectId> targetMerchantIds, StaffImpersonationAccessLevel accessLevel,
        DbObjectId?      grantedByContactId = null, string? reason         = null, DateTime? validFromUtc = null,
        DateTime?        validUntilUtc      = null)
    {
        var permissions = new List<StaffImpersonationPermission>();

        foreach (var staffId in staffContactIds)
        foreach (var merchantId in targetMerchantIds)
        {
            var permission = await GrantPermissionAsync(staffId, merchantId, accessLevel, grantedByContactId,
                reason, validFromUtc, validUntilUtc);
            permissions.Add(permission);
        }

        return permissions;
    }

    public async Task<bool> HasAnyImpersonationPermissionsAsync(DbObjectId staffContactId)
    {
        var permissions = await GetStaffPermissionsAsync(staffContactId);
        // Permissions at level None do not count, so a staff member whose permissions are all None
        // gets false, and so does one with an empty list.
        return permissions.Any(p => p.AccessLevel != StaffImpersonationAccessLevel.None);
    }

    public async Task<StaffImpersonationPermission?> GetPermissionByIdAsync(DbObjectId permissionId)
    {
        return await _permissionRepository.GetByIdAsync(permissionId);
    }

    public async Task<List<StaffImpersonationPermission>> GetAllPermissionsWithFilteringAsync(
        DbObjectId? staffContactId   = null, DbObjectId? targetMerchantId = null,
        StaffImpersonationAccessLevel? accessLevel = null, bool? isActive = null)
    {
        // Null filter arguments are forwarded as null for the repository to interpret.
        return await _permissionRepository.GetAllWithFilteringAsync(staffContactId, targetMerchantId, accessLevel,
            isActive);
    }

    public async Task<StaffImpersonationPermission?> UpdatePermissionAsync(DbObjectId permissionId,
        StaffImpersonationAccessLevel? accessLevel = null, string? reason = null,
        DateTime?                      validFromUtc = null, DateTime? validUntilUtc = null,
        DbObjectId?                    allowedTargetContactId = null, bool? isActive = null)
    {
        // Every field is optional and forwarded as given; a null return comes straight from the
        // repository.
        return await _permissionRepository.UpdatePermissionAsync(permissionId, accessLevel, reason, validFromUtc,
            validUntilUtc, allowedTargetContactId, isActive);
    }
}
