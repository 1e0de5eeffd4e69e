namespace TorroZo.Common.Platform.Security;

/// <summary>How far a permission is shielded from change and assignment, from least to most.</summary>
public enum PermissionProtectionLevel
{
    PublicAssignable,
    PlatformProtected,
    SystemProtected
}

/// <summary>One platform permission, identified across runs by its code (such as "orders:view").</summary>
public class Permission : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public PermissionProtectionLevel ProtectionLevel { get; set; }
    public bool IsSystemProtected { get; set; }
    public bool IsCodeProtected { get; set; }
    public bool IsAssignmentProtected { get; set; }
    public bool IsActive { get; set; } = true;
    public Dictionary<string, object> Metadata { get; set; } = new();
    public int SortOrder { get; set; }
}

/// <summary>A named set of permissions, shown together (one per category after bootstrap).</summary>
public class PermissionGroup : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<DbObjectId> PermissionIds { get; set; } = new();
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public string? Icon { get; set; }
}

/// <summary>The permissions a platform role carries by default.</summary>
public class RolePermissionTemplate : BaseEntity
{
    public PlatformRole Role { get; set; }
    public List<DbObjectId> PermissionIds { get; set; } = new();
    public string Description { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public DbObjectId? CreatedBy { get; set; }
    public DbObjectId? ModifiedBy { get; set; }
}

public enum PermissionAuditAction
{
    PermissionGranted,
    PermissionRevoked,
    PermissionReset,
    RoleChanged,
    BulkPermissionUpdated
}

/// <summary>One recorded change to a user's permissions or role.</summary>
public class PermissionAuditLog : BaseEntity
{
    public DbObjectId ContactId { get; set; }
    public string ContactEmail { get; set; } = string.Empty;
    public PermissionAuditAction Action { get; set; }
    public List<DbObjectId> GrantedPermissionIds { get; set; } = new();
    public List<DbObjectId> RevokedPermissionIds { get; set; } = new();
    public List<string> PermissionCodes { get; set; } = new();
    public DbObjectId? PerformedBy { get; set; }
    public string? PerformedByEmail { get; set; }
    public string? Reason { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public DbObjectId? MerchantId { get; set; }
    public string PreviousRole { get; set; } = string.Empty;
    public string NewRole { get; set; } = string.Empty;
}

public enum StaffImpersonationAccessLevel
{
    None,
    ReadOnly,
    Full
}

/// <summary>A staff member's right to act as a merchant's users, within an optional validity window.</summary>
public class StaffImpersonationPermission : BaseEntity
{
    public DbObjectId StaffContactId { get; set; }
    public DbObjectId TargetMerchantId { get; set; }
    public StaffImpersonationAccessLevel AccessLevel { get; set; }
    public DbObjectId? GrantedByContactId { get; set; }
    public string? Reason { get; set; }
    public DateTime? ValidFromUtc { get; set; }
    public DateTime? ValidUntilUtc { get; set; }
    public DbObjectId? AllowedTargetContactId { get; set; }
    public bool IsActive { get; set; } = true;
}
