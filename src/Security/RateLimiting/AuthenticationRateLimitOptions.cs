/*
 * Holds the limiter's settings and builds them from the JSON configuration section. Every setting
 * has its default written twice, once as a property initializer and once as a fallback in the
 * factory, so changing a default means changing both places. The factory looks up each key under
 * the section root and falls back key by key. The pseudonym secret alone also consults an
 * environment variable. The trusted-proxy list arrives as JSON array text and is deserialized
 * separately, and the burst tier is switched off by setting either of its values to zero or below.
 */
using System;
using TorroZo.Common.Helpers;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Services.Platform.Security.RateLimiting;

/// <summary>Strongly-typed configuration for pre-authentication rate limiting.</summary>
public sealed class AuthenticationRateLimitOptions
{
    /// <summary>Config-section root shared across all rate-limiter options in this assembly.</summary>
    public const string ConfigSectionRoot = "torrozo:authenticationRateLimit";

    /// <summary>Environment variable used as fallback for <see cref="AccountPseudonymSecret"/>.</summary>
    public const string AccountPseudonymSecretEnvironmentVariable = "TORROZO_AUTH_ACCOUNT_PSEUDONYM_SECRET";

    // ── Enable / fail-mode ──────────────────────────────────────────────────

    /// <summary>
    /// Master switch for pre-authentication limiting.
    /// Must be explicitly false to disable; default is TRUE.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// When <c>true</c> (default) an unavailable state store denies the request.
    /// When <c>false</c> the request is allowed through.
    /// </summary>
    public bool FailClosed { get; set; } = true;

    // ── Account bucket ──────────────────────────────────────────────────────

    /// <summary>Maximum failed attempts per account+tenant within one window.</summary>
    public int AccountMaxAttempts { get; set; } = 5;

    /// <summary>Rolling window in seconds for the account bucket.</summary>
    public int AccountWindowSeconds { get; set; } = 900;

    /// <summary>Converts <see cref="AccountWindowSeconds"/> to a <see cref="TimeSpan"/>.</summary>
    public TimeSpan AccountWindow => TimeSpan.FromSeconds(AccountWindowSeconds);

    // ── Source-IP sustained bucket ──────────────────────────────────────────

    /// <summary>Maximum failed attempts per normalized client IP within one window.</summary>
    public int IpMaxAttempts { get; set; } = 30;

    /// <summary>Rolling window in seconds for the sustained IP bucket.</summary>
    public int IpWindowSeconds { get; set; } = 900;

    /// <summary>Converts <see cref="IpWindowSeconds"/> to a <see cref="TimeSpan"/>.</summary>
    public TimeSpan IpWindow => TimeSpan.FromSeconds(IpWindowSeconds);

    // ── Source-IP burst bucket (optional second tier) ───────────────────────

    /// <summary>
    /// Secondary fast-burst cap for the source-IP bucket.
    /// Set to 0 to disable burst tier.
    /// </summary>
    public int IpBurstMaxAttempts { get; set; } = 10;

    /// <summary>Rolling window in seconds for the IP burst bucket.</summary>
    public int IpBurstWindowSeconds { get; set; } = 60;

    /// <summary>Converts <see cref="IpBurstWindowSeconds"/> to a <see cref="TimeSpan"/>.</summary>
    public TimeSpan IpBurstWindow => TimeSpan.FromSeconds(IpBurstWindowSeconds);

    /// <summary>True when burst tier is active (<see cref="IpBurstMaxAttempts"/> &gt; 0 and window &gt; 0).</summary>
    public bool IpBurstEnabled => IpBurstMaxAttempts > 0 && IpBurstWindowSeconds > 0;

    // ── HMAC pseudonym secret ───────────────────────────────────────────────

    /// <summary>
    /// Secret key used to derive the account-bucket rate-limit key via HMAC-SHA256.
    /// REQUIRED when limiting is enabled.
    /// </summary>
    public string AccountPseudonymSecret { get; set; } = string.Empty;

    // ── Misc ────────────────────────────────────────────────────────────────

    /// <summary>Redis/Valkey key namespace prefix applied to every rate-limit key.</summary>
    public string KeyPrefix { get; set; } = "nexus:authlim";

    /// <summary>
    /// Trusted proxy IPs whose X-Forwarded-For entries may be trusted.
    /// Empty by default.
    /// </summary>
    public string[] TrustedProxyNetworks { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Reads <see cref="AuthenticationRateLimitOptions"/> from the torrozo: JSON config section
/// and the TORROZO_AUTH_ACCOUNT_PSEUDONYM_SECRET environment variable fallback.
/// </summary>
public static class AuthenticationRateLimitOptionsFactory
{
    /// <summary>Builds a fully-populated options instance from the supplied App config.</summary>
    public static AuthenticationRateLimitOptions Build(BaseAppConfig appConfig)
    {
        // A null config object or missing JSON text is treated as empty text here rather than
        // throwing.
        var json    = appConfig?.JsonConfig ?? string.Empty;
        const string root = AuthenticationRateLimitOptions.ConfigSectionRoot;

        // Configured values are used as given with no range check; for example, accountMaxAttempts
        // 0 makes CheckAsync deny every request, because a count of 0 is already >= 0. The secret
        // comes from JSON first, and the environment variable is read only when that lookup
        // returns null.
        var options = new AuthenticationRateLimitOptions
        {
            Enabled               = JsonConfigParser.GetValue<bool?>(json, $"{root}:enabled") ?? true,
            FailClosed            = JsonConfigParser.GetValue<bool?>(json, $"{root}:failClosed") ?? true,
            AccountMaxAttempts    = JsonConfigParser.GetValue<int?>(json, $"{root}:accountMaxAttempts") ?? 5,
            AccountWindowSeconds  = JsonConfigParser.GetValue<int?>(json, $"{root}:accountWindowSeconds") ?? 900,
            IpMaxAttempts         = JsonConfigParser.GetValue<int?>(json, $"{root}:ipMaxAttempts") ?? 30,
            IpWindowSeconds       = JsonConfigParser.GetValue<int?>(json, $"{root}:ipWindowSeconds") ?? 900,
            IpBurstMaxAttempts    = JsonConfigParser.GetValue<int?>(json, $"{root}:ipBurstMaxAttempts") ?? 10,
            IpBurstWindowSeconds  = JsonConfigParser.GetValue<int?>(json, $"{root}:ipBurstWindowSeconds") ?? 60,
            KeyPrefix             = JsonConfigParser.GetValue<string>(json, $"{root}:keyPrefix") ?? "nexus:authlim",
            AccountPseudonymSecret = JsonConfigParser.GetValue<string>(json, $"{root}:accountPseudonymSecret")
                                     ?? Environment.GetEnvironmentVariable(
                                            AuthenticationRateLimitOptions.AccountPseudonymSecretEnvironmentVariable)
                                     ?? string.Empty,
            TrustedProxyNetworks  = ParseArray(JsonConfigParser.GetStringValueOrEmpty(json, $"{root}:trustedProxyNetworks"))
        };

        return options;
    }

    private static string[] ParseArray(string raw)
    {
        // A blank or missing value yields an empty list, which leaves the resolver on the raw
        // remote address.
        if (string.IsNullOrWhiteSpace(raw)) return Array.Empty<string>();
        try
        {
            // A JSON null literal gives an empty list. Malformed JSON or non-string elements throw
            // and land in the catch, so a bad proxy list also falls back to the raw remote
            // address.
            return System.Text.Json.JsonSerializer
                       .Deserialize<string[]>(raw) ?? Array.Empty<string>();
        }
        catch { return Array.Empty<string>(); }
    }
}
