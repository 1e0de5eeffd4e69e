/*
 * Carries an app password's label, service type, permitted operations and scopes, timestamps, use
 * count and optional IP, origin and rate-limit restrictions as plain settable properties.
 */
using TorroZo.Common.Platform.Security;

namespace TorroZo.Services.Platform.Accounts;

public class AppPasswordInfo
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string ServiceType { get; set; } = string.Empty;
    public List<string> AllowedOperations { get; set; } = new();
    public List<string> AllowedScopes { get; set; } = new();
    public DateTime CreatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int UsageCount { get; set; }
    public bool IsExpired { get; set; }
    /// <summary>
    /// Unlike the other lists, these two have no initializer and stay null until set.
    /// </summary>
    public List<string> AllowedIpAddresses { get; set; }
    public List<string> AllowedOrigins { get; set; }
    public AppPasswordRateLimit? RateLimit { get; set; }
}
