using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common.Platform;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform.Accounts;
using TorroZo.Data.Platform.Security;
using Microsoft.Extensions.Caching.Memory;

namespace TorroZo.Services.Platform.Security;

/// <summary>
/// Core permission management service following TorroZo patterns
/// Handles user permissions, role-based access, and permission audit trails
/// </summary>
public class PermissionService : IOEliteService
{
	private readonly PlatformAppConfig _platformAppConfig;
	private readonly PermissionRepository _permissionRepo;
	private readonly RolePermissionTemplateRepository _roleTemplateRepo;
	private readonly AuthCredentialsRepository _authCredentialsRepo;
	private readonly PermissionAuditService _auditService;
	private readonly ContactRepository _contactRepository;
	private readonly IMemoryCache _cache;

	// Cache configuration
	private const string CacheKeyUserPermissions = "user_permissions:";
	private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(15);

	public PermissionService(
		PlatformAppConfig platformAppConfig,
		PermissionRepository permissionRepo,
		PermissionGroupRepository permissionGroupRepo,
		RolePermissionTemplateRepository roleTemplateRepo,
		AuthCredentialsRepository authCredentialsRepo,
		PermissionAuditService auditService,
		ContactRepository contactRepository,
		IMemoryCache cache)
	{
		_platformAppConfig = platformAppConfig;
		_permissionRepo = permissionRepo;
		_roleTemplateRepo = roleTemplateRepo;
		_authCredentialsRepo = authCredentialsRepo;
		_auditService = auditService;
		_contactRepository = contactRepository;
		_cache = cache;
	}

	#region User Permission Management

	/// <summary>
	/// Gets effective permissions for a user (role + granted - revoked)
	/// </summary>
	public async Task<List<Permission>> GetUserEffectivePermissionsAsync(
		DbObjectId contactId,
		PlatformRole role)
	{
		// The cache key holds both the contact id and the role, so a call with a different role
		// computes its own permission set. Role template
		// edits are not reflected until the entry expires.
		var cacheKey = $"{CacheKeyUserPermissions}{contactId}:{role}";

		// Try to get from cache
		return await _cache.GetOrCreateAsync(cacheKey, async entry =>
		{
			entry.AbsoluteExpirationRelativeToNow = CacheDuration;

			// 1. Get role permission templates
			var roleTemplate = await this._roleTemplateRepo.GetByRoleAsync(role);
			// A role with no template contributes nothing rather than failing, leaving only the
			// user's own grants.
			var rolePermissionIds = roleTemplate?.PermissionIds ?? new List<DbObjectId>();

			// 2. Get user's AuthCredentials with granted/revoked permissions
			var authCredentials = await _authCredentialsRepo.GetByContactIdAsync(contactId);

			// A contact with no credentials record resolves to role permissions alone, with no
			// grants or revokes.
			var grantedIds = authCredentials?.GrantedPermissionIds ?? new List<DbObjectId>();
			var revokedIds = authCredentials?.RevokedPermissionIds ?? new List<DbObjectId>();

			// 3. Calculate effective: (Role + Granted) - Revoked
			var allPermissionIds = rolePermissionIds
				.Union(grantedIds)
				.Except(revokedIds)
				.Distinct()
				.ToList();

			// 4. Expand to permission objects
			var permissions = await _permissionRepo.GetByIdsAsync(allPermissionIds);

			// Inactive permissions are dropped after the set arithmetic, so a granted but inactive
			// permission grants nothing. Example: role {A,B}, granted {C}, revoked {B}, C inactive
			// gives effective {A}.
			return permissions.Where(p => p.IsActive).ToList();
		});
	}

	/// <summary>
	/// Gets permission codes for a user
	/// </summary>
	[Obsolete("Use GetUserPermissionIdsAsync instead. Codes can change, IDs are stable.")]
	public async Task<List<string>> GetUserPermissionCodesAsync(
		DbObjectId contactId,
		PlatformRole role)
	{
		// The cached list is shared by all callers, so it must be projected rather than modified
		// here.
		var permissions = await GetUserEffectivePermissionsAsync(contactId, role) ?? new List<Permission>();
		return permissions.Select(p => p.Code).ToList();
	}

	/// <summary>
	/// Fast method to get just permission IDs for a user
	/// </summary>
	public async Task<List<string>> GetUserPermissionIdsAsync(
		DbObjectId contactId,
		PlatformRole role)
	{
		var permissions = await this.GetUserEffectivePermissionsAsync(contactId, role) ?? new List<Permission>();
		// Ids are returned as strings; callers compare against DbObjectId.ToString() output.
		return permissions.Select(p => p.Id.ToString()).ToList();
	}

	/// <summary>
	/// Checks if user has a specific permission
	/// </summary>
	public async Task<bool> UserHasPermissionAsync(
		DbObjectId contactId,
		PlatformRole role,
		string permissionCode)
	{
		var permissions = await GetUserEffectivePermissionsAsync(contactId, role)
			?? new List<Permission>();

		// Check for wildcard (GlobalAdmin has all permissions)
		if (permissions.Any(p => p.Code == "*"))
			return true;

		// Check for specific permission
		return permissions.Any(p => p.Code == permissionCode);
	}

	/// <summary>
	/// Checks if user has all specified permissions
	/// </summary>
	public async Task<bool> UserHasAllPermissionsAsync(
		DbObjectId contactId,
		PlatformRole role,
		List<string> permissionCodes)
	{
		var permissions = await GetUserEffectivePermissionsAsync(contactId, role) ?? new List<Permission>();
		var userCodes = permissions.Select(p => p.Code).ToList();

		// Wildcard check
		if (userCodes.Contains("*"))
			return true;

		// All() over an empty list returns true, so an empty code list passes for any user.
		return permissionCodes.All(code => userCodes.Contains(code));
	}

	/// <summary>
	/// Checks if user has any of the specified permissions
	/// </summary>
	public async Task<bool> UserHasAnyPermissionAsync(
		DbObjectId contactId,
		PlatformRole role,
		List<string> permissionCodes)
	{
		var permissions = await GetUserEffectivePermissionsAsync(contactId, role) ?? new List<Permission>();
		var userCodes = permissions.Select(p => p.Code).ToList();

		// Wildcard check
		if (userCodes.Contains("*"))
			return true;

		// Any() over an empty list returns false, so an empty code list fails unless the user
		// holds "*".
		return permissionCodes.Any(code => userCodes.Contains(code));
	}

	#endregion

	#region Permission Grant/Revoke

	/// <summary>
	/// Grants specific permissions to a user (supplementary to role permissions)
	/// </summary>
	public async Task GrantPermissionsToUserAsync(
		DbObjectId contactId,
		List<DbObjectId> permissionIds,
		DbObjectId? performedBy = null,
		string reason = null,
		string ipAddress = null,
		string userAgent = null)
	{
		// 1. Get auth credentials
		var authCredentials = await _authCredentialsRepo.GetByContactIdAsync(contactId);
		// Grants are stored on the credentials record, so there is nowhere to record them without
		// it.
		if (authCredentials == null)
			throw new InvalidOperationException($"Auth credentials not found for contact {contactId}");

		// 2. Get contact info for audit (includes merchant context)
		var contacts = await _contactRepository.GetContactsAsync(new ContactQuery { ContactId = contactId });
		var contact = contacts.FirstOrDefault();
		// The audit entry still goes out when the contact lookup returns nothing, with an empty
		// email and no merchant id.
		var contactEmail = contact?.PrimaryEmail ?? string.Empty;
		var merchantId = contact?.AssociatedMerchantId;

		// Get performer email if provided
		string performerEmail = null;
		if (performedBy.HasValue)
		{
			var performerContacts = await _contactRepository.GetContactsAsync(new ContactQuery { ContactId = performedBy.Value });
			var performer = performerContacts.FirstOrDefault();
			performerEmail = performer?.PrimaryEmail;
		}

		// 3. Add to granted permissions
		var existingGranted = authCredentials.GrantedPermissionIds ?? new List<DbObjectId>();
		// Adding ids already granted is harmless; the union keeps the list free of duplicates.
		authCredentials.GrantedPermissionIds = existingGranted
			.Union(permissionIds)
			.Distinct()
			.ToList();

		// 4. Remove from revoked (if present)
		authCredentials.RevokedPermissionIds = authCredentials.RevokedPermissionIds?
			.Except(permissionIds)
			.ToList() ?? new List<DbObjectId>();

		// 5. Update timestamp
		authCredentials.PermissionsLastModifiedUtc = DateTime.UtcNow;

		// 6. Persist changes
		await _authCredentialsRepo.UpdateAsync(authCredentials);

		// 7. Audit log
		await _auditService.LogPermissionGrantedAsync(
			contactId, contactEmail,
			permissionIds, performedBy, performerEmail,
			reason, ipAddress, userAgent,
			merchantId);

		// 8. Invalidate cache
		InvalidateUserCache(contactId);
	}

	/// <summary>
	/// Revokes specific permissions from a user (overrides role permissions)
	/// </summary>
	public async Task RevokePermissionsFromUserAsync(
		DbObjectId contactId,
		List<DbObjectId> permissionIds,
		DbObjectId? performedBy = null,
		string reason = null,
		string ipAddress = null,
		string userAgent = null)
	{
		// 1. Get auth credentials
		var authCredentials = await _authCredentialsRepo.GetByContactIdAsync(contactId);
		// Revokes are stored on the credentials record, so there is nowhere to record them without
		// it.
		if (authCredentials == null)
			throw new InvalidOperationException($"Auth credentials not found for contact {contactId}");

		// 2. Get contact info for audit (includes merchant context)
		var contacts = await _contactRepository.GetContactsAsync(new ContactQuery { ContactId = contactId });
		var contact = contacts.FirstOrDefault();
		var contactEmail = contact?.PrimaryEmail ?? string.Empty;
		var merchantId = contact?.AssociatedMerchantId;

		// Get performer email if provided
		Contact performer = null;
		string performerEmail = null;
		if (performedBy.HasValue)
		{
			var performerContacts = await _contactRepository.GetContactsAsync(new ContactQuery { ContactId = performedBy.Value });
			performer = performerContacts.FirstOrDefault();
			performerEmail = performer?.PrimaryEmail;
		}

		// 3. Add to revoked permissions
		var existingRevoked = authCredentials.RevokedPermissionIds ?? new List<DbObjectId>();
		// Revoking an id the role never provided still stores it, blocking it from any later role
		// template change.
		authCredentials.RevokedPermissionIds = existingRevoked
			.Union(permissionIds)
			.Distinct()
			.ToList();

		// 4. Remove from granted (if present)
		authCredentials.GrantedPermissionIds = authCredentials.GrantedPermissionIds?
			.Except(permissionIds)
			.ToList() ?? new List<DbObjectId>();

		// 5. Update timestamp
		authCredentials.PermissionsLastModifiedUtc = DateTime.UtcNow;

		// 6. Persist changes
		await _authCredentialsRepo.UpdateAsync(authCredentials);

		// 7. Audit log
		await _auditService.LogPermissionRevokedAsync(
			contactId, contactEmail,
			permissionIds, performedBy, performerEmail,
			reason, ipAddress, userAgent,
			merchantId);

		// 8. Invalidate cache
		InvalidateUserCache(contactId);
	}

	/// <summary>
	/// Resets user permissions to role defaults (clears all grants/revokes)
	/// </summary>
	public async Task ResetUserPermissionsAsync(
		DbObjectId contactId,
		PlatformRole role,
		DbObjectId? performedBy = null,
		string reason = null,
		string ipAddress = null,
		string userAgent = null)
	{
		// 1. Get auth credentials
		var authCredentials = await _authCredentialsRepo.GetByContactIdAsync(contactId);
		// A reset needs an existing credentials record to clear.
		if (authCredentials == null)
			throw new InvalidOperationException($"Auth credentials not found for contact {contactId}");

		// 2. Get contact info for audit (includes merchant context)
		var contacts = await _contactRepository.GetContactsAsync(new ContactQuery { ContactId = contactId });
		var contact = contacts.FirstOrDefault();
		var contactEmail = contact?.PrimaryEmail ?? string.Empty;
		var merchantId = contact?.AssociatedMerchantId;

		// Get performer email if provided
		Contact performer = null;
		string performerEmail = null;
		if (performedBy.HasValue)
		{
			var performerContacts = await _contactRepository.GetContactsAsync(new ContactQuery { ContactId = performedBy.Value });
			performer = performerContacts.FirstOrDefault();
			performerEmail = performer?.PrimaryEmail;
		}

		// 3. Get new role permission IDs
		var template = await _roleTemplateRepo.GetByRoleAsync(role);
		// The template is read only for the audit entry; effective permissions are recomputed from
		// the role at read time.
		var newPermissionIds = template?.PermissionIds ?? new List<DbObjectId>();

		// 4. Clear grants and revokes
		authCredentials.GrantedPermissionIds = new List<DbObjectId>();
		authCredentials.RevokedPermissionIds = new List<DbObjectId>();
		authCredentials.PermissionsLastModifiedUtc = DateTime.UtcNow;

		// 5. Persist changes
		await _authCredentialsRepo.UpdateAsync(authCredentials);

		// 6. Audit log
		await _auditService.LogPermissionsResetAsync(
			contactId, contactEmail,
			newPermissionIds, performedBy, performerEmail,
			reason, ipAddress, userAgent,
			merchantId);

		// 7. Invalidate cache
		InvalidateUserCache(contactId);
	}

	#endregion

	#region Permission Queries

	/// <summary>
	/// Gets user's permission breakdown showing sources
	/// </summary>
	public async Task<UserPermissionBreakdown> GetUserPermissionBreakdownAsync(
		DbObjectId contactId,
		PlatformRole role)
	{
		// 1. Get full Permission objects for role permissions
		var roleTemplate = await _roleTemplateRepo.GetByRoleAsync(role);
		// Role, grant and revoke lists are expanded without filtering inactive entries, unlike the
		// effective list, so they can show permissions that grant nothing.
		var rolePermissions = roleTemplate != null
			? await _permissionRepo.GetByIdsAsync(roleTemplate.PermissionIds)
			: new List<Permission>();

		// 2. Get full Permission objects for user grants
		var authCredentials = await _authCredentialsRepo.GetByContactIdAsync(contactId);
		var grantedPermissions = authCredentials?.GrantedPermissionIds != null
			? await _permissionRepo.GetByIdsAsync(authCredentials.GrantedPermissionIds)
			: new List<Permission>();

		// 3. Get full Permission objects for user revokes
		var revokedPermissions = authCredentials?.RevokedPermissionIds != null
			? await _permissionRepo.GetByIdsAsync(authCredentials.RevokedPermissionIds)
			: new List<Permission>();

		// 4. Get effective permissions
		var effectivePermissions = await GetUserEffectivePermissionsAsync(contactId, role);

		return new UserPermissionBreakdown
		{
			Role = role,
			RolePermissions = rolePermissions,
			GrantedPermissions = grantedPermissions,
			RevokedPermissions = revokedPermissions,
			EffectivePermissions = effectivePermissions
		};
	}

	/// <summary>
	/// Gets all available permissions
	/// </summary>
	public async Task<List<Permission>> GetAllPermissionsAsync()
	{
		return await _permissionRepo.GetAllActiveAsync();
	}

	/// <summary>
	/// Gets permissions by category or module
	/// </summary>
	public async Task<List<Permission>> GetPermissionsByCategoryAsync(string category)
	{
		return await _permissionRepo.GetByCategoryAsync(category);
	}

	public async Task<List<Permission>> GetPermissionsByModuleAsync(string module)
	{
		return await _permissionRepo.GetByModuleAsync(module);
	}

	public async Task<Permission> GetPermissionByIdAsync(DbObjectId id)
	{
		return await _permissionRepo.GetByIdAsync(id);
	}

	#endregion

	#region Permission Admin Operations

	/// <summary>
	/// Creates a new permission
	/// </summary>
	public async Task<Permission> CreatePermissionAsync(Permission permission)
	{
		// Validate code uniqueness
		if (await _permissionRepo.CodeExistsAsync(permission.Code))
			throw new InvalidOperationException($"Permission code '{permission.Code}' already exists.");

		return await _permissionRepo.CreateAsync(permission);
	}

	/// <summary>
	/// Updates an existing permission
	/// </summary>
	public async Task<Permission> UpdatePermissionAsync(Permission permission)
	{
		// Updates require an existing permission so protection flags are checked against stored
		// values, not the caller's copy.
		var existing = await _permissionRepo.GetByIdAsync(permission.Id);
		if (existing == null)
			throw new InvalidOperationException($"Permission {permission.Id} not found.");

		// Prevent changing code of protected permissions
		if (existing.IsCodeProtected && permission.Code != existing.Code)
			throw new InvalidOperationException($"Permission code '{existing.Code}' is protected and cannot be renamed.");

		// Check for duplicate code if code is being changed
		if (permission.Code != existing.Code && await _permissionRepo.CodeExistsAsync(permission.Code, permission.Id))
			throw new InvalidOperationException($"Permission code '{permission.Code}' already exists.");

		return await _permissionRepo.UpdateAsync(permission);
	}

	/// <summary>
	/// Soft deletes a permission unless it is system-protected
	/// </summary>
	public async Task<bool> DeletePermissionAsync(DbObjectId id)
	{
		var permission = await _permissionRepo.GetByIdAsync(id);
		if (permission == null)
			return false;

		// Prevent deletion of system-protected permissions
		if (permission.IsSystemProtected || permission.ProtectionLevel >= PermissionProtectionLevel.PlatformProtected)
			throw new InvalidOperationException($"Permission '{permission.Code}' is system-protected and cannot be deleted.");

		// Soft deletion keeps the id resolvable for role templates and user grants that still
		// reference it.
		return await _permissionRepo.SoftDeleteAsync(id);
	}

	#endregion

	#region Admin Operations

	/// <summary>
	/// Updates role-based permissions (affects all users with this role)
	/// </summary>
	public async Task<RolePermissionTemplate> UpdateRolePermissionsAsync(
		PlatformRole role,
		List<DbObjectId> permissionIds,
		DbObjectId? modifiedBy = null)
	{
		// Validation: GlobalAdmin role must always have critical assignment-protected permissions
		if (role == PlatformRole.GlobalAdmin)
		{
			// Only GlobalAdmin is checked; other roles may drop any permission.
			await ValidateGlobalAdminPermissions(permissionIds);
		}

		var existing = await _roleTemplateRepo.GetByRoleAsync(role);

		if (existing == null)
		{
			// Create new template for this role
			var newTemplate = new RolePermissionTemplate
			{
				Role = role,
				PermissionIds = permissionIds,
				ModifiedBy = modifiedBy
			};

			return await _roleTemplateRepo.CreateAsync(newTemplate);
		}
		else
		{
			// Update existing template
			existing.PermissionIds = permissionIds;
			existing.ModifiedBy = modifiedBy;

			// User caches are not cleared here, so holders of this role keep their old effective
			// set until expiry.
			return await _roleTemplateRepo.UpdateAsync(existing);
		}
	}

	/// <summary>
	/// Validates that GlobalAdmin role retains all critical assignment-protected permissions
	/// </summary>
	private async Task ValidateGlobalAdminPermissions(List<DbObjectId> proposedPermissionIds)
	{
		// Get the selected permissions
		var selectedPermissions = await _permissionRepo.GetByIdsAsync(proposedPermissionIds);
		// This selection is not used in the check below, which compares ids directly.
		var selectedProtectedPermissions = selectedPermissions
			.Where(p => p.IsAssignmentProtected)
			.ToList();

		// Get all assignment-protected permissions
		var allPermissions = await _permissionRepo.GetAllActiveAsync();
		// Only active protected permissions are required; an inactive protected one may be left
		// out.
		var assignmentProtectedPermissions = allPermissions.Where(p => p.IsAssignmentProtected).ToList();

		// Check if all assignment-protected permissions are selected
		var missingProtectedPermissions = assignmentProtectedPermissions
			.Where(p => !proposedPermissionIds.Contains(p.Id))
			.ToList();

		if (missingProtectedPermissions.Any())
		{
			var missingCodes = string.Join(", ", missingProtectedPermissions.Select(p => p.Code));
			throw new InvalidOperationException(
				$"GlobalAdmin role must retain critical permissions: {missingCodes}");
		}
	}

	/// <summary>
	/// Invalidates cache for a specific user
	/// </summary>
	public void InvalidateUserCache(DbObjectId contactId)
	{
		// Must match the key format used when caching effective permissions, or removal silently
		// misses.
		foreach (PlatformRole role in Enum.GetValues(typeof(PlatformRole)))
		{
			var cacheKey = $"{CacheKeyUserPermissions}{contactId}:{role}";
			_cache.Remove(cacheKey);
		}
	}

	/// <summary>
	/// Logs that user permission caches will refresh when they expire
	/// </summary>
	public void InvalidateAllUserCaches()
	{
		// IMemoryCache doesn't support wildcard deletion, so we log this
		_platformAppConfig.LogWarning("Role template changed - user permission caches will refresh within 15 minutes");
	}

	/// <summary>
	/// Invalidates all Permission-related caches
	/// Call this after seeding or major permission changes
	/// </summary>
	public async Task InvalidateAllCachesAsync()
	{
		try
		{
			// Remove all role template caches
			foreach (PlatformRole role in Enum.GetValues(typeof(PlatformRole)))
			{
				// These keys are only removed here; an entry stored under another format is left
				// untouched.
				var roleCacheKey = $"role_template:{role}";
				_cache.Remove(roleCacheKey);
			}

			// Remove all permissions cache
			_cache.Remove("permissions:all");

			// IMemoryCache doesn't support wildcard deletion
			// All user-specific caches will expire within 15 minutes

			_platformAppConfig.LogInformation("All permission caches invalidated successfully");
			// The method has no awaited work; this keeps the async signature.
			await Task.CompletedTask;
		}
		catch (Exception ex)
		{
			_platformAppConfig.LogError($"Error invalidating permission caches: {ex.Message}", ex);
			// The error is logged and rethrown, so callers still see the failure.
			throw;
		}
	}

	#endregion
}
