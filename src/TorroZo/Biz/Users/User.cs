namespace TorroZo.Biz.Users;

/// <summary>A back-office user; PasswordHash holds the hash made by the platform's password hasher.</summary>
public class User : BaseEntity
{
    public string Username { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;
}
