/*
 * Manages permission templates keyed by PlatformRole, stored through
 * RolePermissionTemplateRepository and checked against PermissionRepository. Create and duplicate
 * refuse a role for which GetByRoleAsync already returns a template, and create and update reject
 * any permission id that the permission repository does not return. Deletion only clears IsActive.
 * GlobalAdmin is guarded twice: its template cannot be deleted, and an update must keep every
 * active assignment-protected permission.
 */
using TorroZo.Common.Platform;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform.Security;

namespace TorroZo.Services.Platform.Security;

public class RoleTemplateService : IOEliteService
{
    private          RolePermissionTemplateRepository _roleTemplateRepository;
    private          PermissionRepository             _permissionRepository;
    private readonly PlatformAppConfig                _platformAppConfig;

    public RoleTemplateService(PlatformAppConfig platformAppConfig, RolePermissionTemplateRepository roleTemplateRepo,
        PermissionRepository                             permissionRepo, PermissionAuditService auditService)
    {
        _roleTemplateRepository = roleTemplateRepo;
        _permissionRepository   = permissionRepo;
        _platformAppConfig      = platformAppConfig;
    }

    public PlatformAppConfig platformAppConfig => _platformAppConfig;

    public async Task<List<RolePermissionTemplate>> GetAllRoleTemplatesAsync()
    {
        return await _roleTemplateRepository.GetAllActiveAsync();
    }

    public async Task<RolePermissionTemplate?> GetRoleTemplateAsync(PlatformRole role)
    {
        return await _roleTemplateRepository.GetByRoleAsync(role);
    }

    public async Task<RolePermissionTemplate> CreateRoleTemplateAsync(PlatformRole role,
        List<DbObjectId> permissionIds,    string? description                        = null,
        DbObjectId? createdBy      = null)
    {
        // One template per role: an existing template for the role aborts creation before any
        // permission ids are checked.
        var existing = await _roleTemplateRepository.GetByRoleAsync(role);
        if (existing != null)
            throw new InvalidOperationException($"Role template for {role} already exists");

        var permissions = await _permissionRepository.GetByIdsAsync(permissionIds);
        // Ids that were requested but not returned by GetByIdsAsync are reported together. For
        // example, requesting A, B and C when only A and C exist throws with B listed. Except
        // removes duplicates, so a repeated missing id is listed once.
        var invalidIds = permissionIds.Except(permissions.Select(p => p.Id))
                                      .ToList();
        if (invalidIds.Any())
            throw new InvalidOperationException($"Invalid permission IDs: {string.Join(", ", invalidIds)}");

        // permissionIds is assigned without copying, so later changes to the caller's list are
        // visible through this template; duplicates in it are kept as given.
        var template = new RolePermissionTemplate
        {
            Role          = role,
            PermissionIds = permissionIds,
            Description   = description ?? $"Permissions for {role} role",
            IsActive      = true,
            CreatedBy     = createdBy,
            CreatedOnUtc  = DateTime.UtcNow,
            ModifiedOnUtc = DateTime.UtcNow
        };

        return await _roleTemplateRepository.CreateAsync(template);
    }

    public async Task<RolePermissionTemplate> UpdateRoleTemplateAsync(PlatformRole    role,
        List<DbObjectId> permissionIds, DbObjectId? modifiedBy = null)
    {
        var template = await _roleTemplateRepository.GetByRoleAsync(role);
        if (template == null)
            throw new InvalidOperationException($"Role template for {role} not found");

        // The GlobalAdmin check runs before general id validation, so a missing protected
        // permission is reported even when other ids are also invalid.
        if (role == PlatformRole.GlobalAdmin)
            await ValidateGlobalAdminPermissions(permissionIds);

        var permissions = await _permissionRepository.GetByIdsAsync(permissionIds);
        var invalidIds = permissionIds.Except(permissions.Select(p => p.Id))
                                      .ToList();
        if (invalidIds.Any())
            throw new InvalidOperationException($"Invalid permission IDs: {string.Join(", ", invalidIds)}");

        var oldPermissions = new List<DbObjectId>(template.PermissionIds);
        template.PermissionIds = permissionIds;
        template.ModifiedBy    = modifiedBy;
        template.ModifiedOnUtc = DateTime.UtcNow;

        return await _roleTemplateRepository.UpdateAsync(template);
    }

    public async Task<bool> DeleteRoleTemplateAsync(PlatformRole role, DbObjectId? deletedBy = null)
    {
        // The guard runs before the lookup, so GlobalAdmin throws even if it has no template,
        // while other roles without a template return false instead of throwing.
        if (role == PlatformRole.GlobalAdmin)
            throw new InvalidOperationException("Cannot delete GlobalAdmin role template - it is system protected");

        var template = await _roleTemplateRepository.GetByRoleAsync(role);
        if (template == null)
            return false;

        // The record is kept and only deactivated, along with who changed it and when.
        template.IsActive      = false;
        template.ModifiedOnUtc = DateTime.UtcNow;
        template.ModifiedBy    = deletedBy;

        await _roleTemplateRepository.UpdateAsync(template);

        return true;
    }

    /// <summary>
    /// Copies the source ids into a new list so the two templates never share one. Unlike create
    /// and update, the ids are not checked against PermissionRepository here.
    /// </summary>
    public async Task<RolePermissionTemplate> DuplicateRoleTemplateAsync(PlatformRole sourceRole,
        PlatformRole targetRole, string? description = null, DbObjectId? createdBy = null)
    {
        var sourceTemplate = await _roleTemplateRepository.GetByRoleAsync(sourceRole);
        if (sourceTemplate == null)
            throw new InvalidOperationException($"Role template for {sourceRole} not found");

        var existingTarget = await _roleTemplateRepository.GetByRoleAsync(targetRole);
        if (existingTarget != null)
            throw new InvalidOperationException($"Role template for {targetRole} already exists");

        var newTemplate = new RolePermissionTemplate
        {
            Role          = targetRole,
            PermissionIds = new List<DbObjectId>(sourceTemplate.PermissionIds),
            Description   = description ?? $"Duplicated from {sourceRole}",
            IsActive      = true,
            CreatedBy     = createdBy,
            CreatedOnUtc  = DateTime.UtcNow,
            ModifiedOnUtc = DateTime.UtcNow
        };

        return await _roleTemplateRepository.CreateAsync(newTemplate);
    }

    /// <summary>
    /// Every active permission flagged IsAssignmentProtected must appear in permissionIds. For
    /// example, if P1 and P2 are protected and only P1 is requested, the exception lists P2's Code.
    /// </summary>
    private async Task ValidateGlobalAdminPermissions(List<DbObjectId> permissionIds)
    {
        var requestedPermissions          = await _permissionRepository.GetByIdsAsync(permissionIds);
        var requestedProtectedPermissions = requestedPermissions.Where(p => p.IsAssignmentProtected).ToList();

        var allProtectedPermissions = (await _permissionRepository.GetAllActiveAsync())
                                     .Where(p => p.IsAssignmentProtected)
                                     .ToList();

        var missingProtected = allProtectedPermissions
                              .Where(p => !permissionIds.Contains(p.Id))
                              .ToList();

        if (missingProtected.Any())
            throw new InvalidOperationException(
                $"GlobalAdmin role must retain critical permissions: {string.Join(", ", missingProtected.Select(p => p.Code))}");
    }
}
