namespace TorroZo.Common.Platform.Accounts;

/// <summary>A contact's sign-in credentials and the permissions granted or revoked for that contact alone.</summary>
public class AuthCredentials : BaseEntity
{
    public DbObjectId ContactId { get; set; }
    public List<DbObjectId>? GrantedPermissionIds { get; set; }
    public List<DbObjectId>? RevokedPermissionIds { get; set; }
    public DateTime? PermissionsLastModifiedUtc { get; set; }

    /// <summary>The Identity password hash of the contact's password; null until one is set.</summary>
    public string? PasswordHash { get; set; }

    /// <summary>Changes whenever the password changes.</summary>
    public string SecurityStamp { get; set; } = string.Empty;

    public bool EmailConfirmed { get; set; }
    public bool PhoneNumberConfirmed { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public bool LockoutEnabled { get; set; }
    public DateTime? LockoutEndUtc { get; set; }
    public int AccessFailedCount { get; set; }
    public DateTime? LastLoginUtc { get; set; }
    public int LoginCount { get; set; }

    public string? RefreshToken { get; set; }
    public DateTime? RefreshTokenExpiresUtc { get; set; }
    public DateTime? RefreshTokenLastUsedUtc { get; set; }

    public DateTime? PasswordLastChangedUtc { get; set; }
    public bool RequiresPasswordChange { get; set; }

    /// <summary>The Base32 TOTP secret, and the SHA-256 hashes of the unused backup codes.</summary>
    public string? TotpSecretKey { get; set; }
    public List<string>? BackupCodes { get; set; }

    /// <summary>SHA-256 hashes of the outstanding email-verification and password-reset tokens.</summary>
    public string? EmailVerificationToken { get; set; }
    public DateTime? EmailVerificationExpiresUtc { get; set; }
    public string? PasswordResetToken { get; set; }
    public DateTime? PasswordResetExpiresUtc { get; set; }

    public List<TorroZo.Common.Platform.Security.AppPassword>? AppPasswords { get; set; }
    public bool AllowAppPasswordAuth { get; set; }
}
