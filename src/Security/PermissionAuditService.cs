/*
 * Records permission changes for a contact as audit entries and reads those entries back. Each Log
 * method turns the given permission ids into permission codes through the permission repository,
 * builds one PermissionAuditLog stamped with a fixed action, and returns what the audit log
 * repository's CreateAsync gives back. The two repositories, set once in the constructor, are the
 * only shared state. The Get methods pass their filters and paging straight to the audit log
 * repository, so the calls need no set order.
 */
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform.Security;

namespace TorroZo.Services.Platform.Security;

/// <summary>
/// Service for managing permission audit logs
/// Provides centralized logging for all permission changes
/// </summary>
public class PermissionAuditService : IOEliteService
{
    /// <summary>
    /// Stores every audit entry and answers all three history queries.
    /// </summary>
    private readonly PermissionAuditLogRepository _auditLogRepository;
    /// <summary>
    /// Used only to look up permission codes, so each audit entry carries readable codes alongside
    /// the raw ids.
    /// </summary>
    private readonly PermissionRepository _permissionRepository;

    /// <summary>
    /// Initializes a new instance of the <see cref="PermissionAuditService"/> class.
    /// </summary>
    /// <param name="auditLogRepository">The repository responsible for data access and manipulation related to permission audit logs. Cannot be null.</param>
    /// <param name="permissionRepository">The repository used for managing and querying permissions. Cannot be null.</param>
    public PermissionAuditService(PermissionAuditLogRepository auditLogRepository, PermissionRepository permissionRepository)
    {
        _auditLogRepository = auditLogRepository;
        _permissionRepository = permissionRepository;
    }

    /// <summary>
    /// Logs a permission granted action
    /// </summary>
    public async Task<PermissionAuditLog> LogPermissionGrantedAsync(
        DbObjectId contactId,
        string contactEmail,
        List<DbObjectId> grantedPermissionIds,
        DbObjectId? performedBy = null,
        string? performedByEmail = null,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null,
        DbObjectId? merchantId = null)
    {
        // PermissionCodes holds one code for each permission GetByIdsAsync returns, so its length
        // and order can differ from grantedPermissionIds.
        var permissions = await _permissionRepository.GetByIdsAsync(grantedPermissionIds);
        var permissionCodes = permissions.Select(p => p.Code).ToList();

        // Only GrantedPermissionIds is filled here; RevokedPermissionIds, PreviousRole and NewRole
        // keep the model's defaults.
        var log = new PermissionAuditLog
        {
            ContactId = contactId,
            ContactEmail = contactEmail,
            Action = PermissionAuditAction.PermissionGranted,
            GrantedPermissionIds = grantedPermissionIds,
            PermissionCodes = permissionCodes,
            PerformedBy = performedBy,
            PerformedByEmail = performedByEmail,
            Reason = reason,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            MerchantId = merchantId
        };

        // The entry returned is whatever CreateAsync returns, so any id or timestamp added on save
        // comes from the repository, not from this method.
        return await _auditLogRepository.CreateAsync(log);
    }

    /// <summary>
    /// Logs a permission revoked action
    /// </summary>
    public async Task<PermissionAuditLog> LogPermissionRevokedAsync(
        DbObjectId contactId,
        string contactEmail,
        List<DbObjectId> revokedPermissionIds,
        DbObjectId? performedBy = null,
        string? performedByEmail = null,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null,
        DbObjectId? merchantId = null)
    {
        var permissions = await _permissionRepository.GetByIdsAsync(revokedPermissionIds);
        var permissionCodes = permissions.Select(p => p.Code).ToList();

        // Revoked ids go in RevokedPermissionIds, and PermissionCodes here lists the codes of the
        // permissions taken away, not the ones the contact keeps.
        var log = new PermissionAuditLog
        {
            ContactId = contactId,
            ContactEmail = contactEmail,
            Action = PermissionAuditAction.PermissionRevoked,
            RevokedPermissionIds = revokedPermissionIds,
            PermissionCodes = permissionCodes,
            PerformedBy = performedBy,
            PerformedByEmail = performedByEmail,
            Reason = reason,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            MerchantId = merchantId
        };

        return await _auditLogRepository.CreateAsync(log);
    }

    /// <summary>
    /// Logs a permission reset action
    /// </summary>
    public async Task<PermissionAuditLog> LogPermissionsResetAsync(
        DbObjectId contactId,
        string contactEmail,
        List<DbObjectId> newPermissionIds,
        DbObjectId? performedBy = null,
        string? performedByEmail = null,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null,
        DbObjectId? merchantId = null)
    {
        var permissions = await _permissionRepository.GetByIdsAsync(newPermissionIds);
        var permissionCodes = permissions.Select(p => p.Code).ToList();

        // A reset is stored like a grant, with the full new set in GrantedPermissionIds; only the
        // PermissionReset action tells the two apart when reading the log.
        var log = new PermissionAuditLog
        {
            ContactId = contactId,
            ContactEmail = contactEmail,
            Action = PermissionAuditAction.PermissionReset,
            GrantedPermissionIds = newPermissionIds,
            PermissionCodes = permissionCodes,
            PerformedBy = performedBy,
            PerformedByEmail = performedByEmail,
            Reason = reason,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            MerchantId = merchantId
        };

        return await _auditLogRepository.CreateAsync(log);
    }

    /// <summary>
    /// Logs a role change action
    /// </summary>
    public async Task<PermissionAuditLog> LogRoleChangedAsync(
        DbObjectId contactId,
        string contactEmail,
        string previousRole,
        string newRole,
        List<DbObjectId> newPermissionIds,
        DbObjectId? performedBy = null,
        string? performedByEmail = null,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null,
        DbObjectId? merchantId = null)
    {
        var permissions = await _permissionRepository.GetByIdsAsync(newPermissionIds);
        var permissionCodes = permissions.Select(p => p.Code).ToList();

        // Both role names are stored exactly as passed, next to the permission set that comes with
        // the new role; the codes describe only the new permissions.
        var log = new PermissionAuditLog
        {
            ContactId = contactId,
            ContactEmail = contactEmail,
            Action = PermissionAuditAction.RoleChanged,
            PreviousRole = previousRole,
            NewRole = newRole,
            GrantedPermissionIds = newPermissionIds,
            PermissionCodes = permissionCodes,
            PerformedBy = performedBy,
            PerformedByEmail = performedByEmail,
            Reason = reason,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            MerchantId = merchantId
        };

        return await _auditLogRepository.CreateAsync(log);
    }

    /// <summary>
    /// Logs multiple permission changes in bulk
    /// </summary>
    public async Task<PermissionAuditLog> LogBulkPermissionUpdateAsync(
        DbObjectId contactId,
        string contactEmail,
        List<DbObjectId> grantedPermissionIds,
        List<DbObjectId> revokedPermissionIds,
        DbObjectId? performedBy = null,
        string? performedByEmail = null,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null,
        DbObjectId? merchantId = null)
    {
        // Granted and revoked ids are merged and deduplicated so one lookup covers both. For
        // example, granted [A, B] and revoked [B, C] query [A, B, C]. The resulting codes form one
        // flat list, so a reader must compare against the two id lists to tell which codes were
        // granted and which were revoked.
        var allAffectedIds = grantedPermissionIds.Concat(revokedPermissionIds).Distinct().ToList();
        var permissions = await _permissionRepository.GetByIdsAsync(allAffectedIds);
        var permissionCodes = permissions.Select(p => p.Code).ToList();

        // The two separate lists are stored, not the merged one, so an id passed in both lists
        // appears in both fields of the entry.
        var log = new PermissionAuditLog
        {
            ContactId = contactId,
            ContactEmail = contactEmail,
            Action = PermissionAuditAction.BulkPermissionUpdated,
            GrantedPermissionIds = grantedPermissionIds,
            RevokedPermissionIds = revokedPermissionIds,
            PermissionCodes = permissionCodes,
            PerformedBy = performedBy,
            PerformedByEmail = performedByEmail,
            Reason = reason,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            MerchantId = merchantId
        };

        return await _auditLogRepository.CreateAsync(log);
    }

    /// <summary>
    /// Gets audit history for a contact
    /// </summary>
    public async Task<List<PermissionAuditLog>> GetAuditHistoryAsync(
        DbObjectId contactId,
        int limit = 50,
        int skip = 0)
    {
        // Defaults to 50 entries; skip counts entries to pass over, so limit 50 with skip 100
        // returns the third page of 50. The repository decides the sort order.
        return await _auditLogRepository.GetByContactIdAsync(contactId, limit, skip);
    }

    /// <summary>
    /// Gets audit history for a merchant
    /// </summary>
    public async Task<List<PermissionAuditLog>> GetMerchantAuditHistoryAsync(
        DbObjectId merchantId,
        int limit = 100,
        int skip = 0)
    {
        // Uses the same paging as the contact history, but with a default page of 100 entries.
        return await _auditLogRepository.GetByMerchantIdAsync(merchantId, limit, skip);
    }

    /// <summary>
    /// Gets recent permission changes
    /// </summary>
    public async Task<List<PermissionAuditLog>> GetRecentChangesAsync(
        DateTime fromDate,
        DateTime toDate,
        DbObjectId? contactId = null,
        DbObjectId? merchantId = null,
        int limit = 100,
        int skip = 0)
    {
        // contactId and merchantId narrow the results only when given and are passed as null
        // otherwise. Whether fromDate and toDate are inclusive is decided by the repository.
        return await _auditLogRepository.GetByDateRangeAsync(fromDate, toDate, contactId, merchantId, limit, skip);
    }
}
