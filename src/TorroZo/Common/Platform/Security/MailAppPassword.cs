namespace TorroZo.Common.Platform.Security;

/// <summary>A mail app password as made or imported, before it is kept as an <see cref="AppPassword"/> of service "mail".</summary>
public class MailAppPassword
{
    public string Id { get; set; } = string.Empty;
    public string HashedPassword { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public List<string> AllowedProtocols { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsActive { get; set; }
    public string? CreatedByIp { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public string? LastUsedIp { get; set; }
    public int UsageCount { get; set; }
}
