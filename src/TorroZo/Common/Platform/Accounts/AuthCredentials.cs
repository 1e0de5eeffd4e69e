namespace TorroZo.Common.Platform.Accounts;

/// <summary>A contact's sign-in credentials and the permissions granted or revoked for that contact alone.</summary>
public class AuthCredentials : BaseEntity
{
    public DbObjectId ContactId { get; set; }
    public List<DbObjectId>? GrantedPermissionIds { get; set; }
    public List<DbObjectId>? RevokedPermissionIds { get; set; }
    public DateTime? PermissionsLastModifiedUtc { get; set; }
}
