/*
 * Records the outcome of one Redis probe. Healthy and Endpoint must be set when the result is
 * created, while Failure and FailureReason are optional. The ToString generated for this record
 * prints Endpoint through its own override, so a logged result never includes the password.
 */
namespace TorroZo.Services.Platform.Caching;

/// <summary>
/// The outcome of authenticating against and sending one command to a configured Redis endpoint.
/// </summary>
public sealed record RedisProbeResult
{
    /// <summary>Whether the endpoint authenticated and answered.</summary>
    public required bool Healthy
    {
        get; init;
    }

    /// <summary>The endpoint that was probed.</summary>
    public required RedisEndpoint Endpoint
    {
        get; init;
    }

    /// <summary>Why the probe failed. <c>null</c> when <see cref="Healthy"/>; never a secret.</summary>
    public RedisProbeFailure? Failure
    {
        get; init;
    }

    /// <summary>
    /// A human-readable failure reason. It is a diagnostic aid, <em>not</em> a verdict key —
    /// <see cref="Failure"/> is.
    /// </summary>
    public string? FailureReason
    {
        get; init;
    }
}
