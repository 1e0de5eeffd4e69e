using System;

namespace TorroZo.Services.Platform.Security.RateLimiting;

/// <summary>
/// Outcome of a pre-authentication rate-limit check.
/// Carries enough information to build the correct ProblemDetails response
/// without leaking account-specific detail to the caller.
/// </summary>
public sealed record AuthenticationRateLimitDecision
{
    /// <summary>True when the request may proceed to credential validation.</summary>
    public required bool IsAllowed { get; init; }

    /// <summary>
    /// Seconds the caller should wait before retrying.
    /// Only meaningful when <see cref="IsAllowed"/> is false.
    /// </summary>
    public int RetryAfterSeconds { get; init; }

    /// <summary>
    /// True when the state store was unavailable and a fail-closed denial was returned.
    /// Never expose this detail in the response body.
    /// </summary>
    public bool StoreUnavailable { get; init; }

    /// <summary>
    /// Which dimension triggered the denial.
    /// Used only for server-side audit/log entries — never in the client response.
    /// </summary>
    public string? DeniedDimension { get; init; }

    /// <summary>Convenience factory for allowed outcomes.</summary>
    public static AuthenticationRateLimitDecision Allow() => new() { IsAllowed = true };

    /// <summary>Convenience factory for ordinary rate-bucket denials.</summary>
    public static AuthenticationRateLimitDecision Deny(string dimension, int retryAfterSeconds) => new()
    {
        IsAllowed         = false,
        DeniedDimension   = dimension,
        RetryAfterSeconds = Math.Max(1, retryAfterSeconds)
    };

    /// <summary>Convenience factory for store-unavailable denials.</summary>
    public static AuthenticationRateLimitDecision Unavailable() => new()
    {
        IsAllowed        = false,
        StoreUnavailable = true
    };
}
