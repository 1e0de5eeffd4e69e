namespace TorroZo.Common.Platform.Security;

/// <summary>
/// A password a contact makes for one service (e.g. "mail") instead of the account password: only its
/// hash is kept, with the operations and scopes it allows and its use.
/// </summary>
public class AppPassword
{
    public string Id { get; set; } = string.Empty;
    public string HashedPassword { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string ServiceType { get; set; } = string.Empty;
    public List<string> AllowedOperations { get; set; } = new();
    public List<string> AllowedScopes { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsActive { get; set; }
    public string? CreatedByIp { get; set; }
    public string? LastUsedIp { get; set; }
    public int UsageCount { get; set; }
}
