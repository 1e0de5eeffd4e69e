namespace TorroZo.Common.Platform.Old.Accounts;

/// <summary>A user of the old user store, kept until the contact signs in and is moved over.</summary>
public class LegacyUser : BaseEntity
{
    public string? Email { get; set; }
    public string? UserName { get; set; }

    /// <summary>The Identity password hash.</summary>
    public string? PasswordHash { get; set; }

    public bool EmailConfirmed { get; set; }
    public bool PhoneNumberConfirmed { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public bool LockoutEnabled { get; set; }
    public DateTime LockoutEndDateUtc { get; set; }
    public int AccessFailedCount { get; set; }
}
