/*
 * Holds the result of one outbound request in one of three shapes, built only by its factories. Ok
 * carries a parsed response and status, Failed carries status and body, and Unavailable carries a
 * reason with status 0.
 */
namespace TorroZo.Services.Platform.Biz.Apex;

/// <summary>
/// Transport-level outcome of a single outbound Apex request, before it is mapped to a caller-facing
/// <see cref="ApexM2MCallResult{T}"/>.
/// </summary>
internal sealed class ApexM2MRawCall<T> where T : class
{
    public ApexM2MCallOutcome Outcome { get; private init; }

    public T? Response { get; private init; }

    /// <summary>Upstream HTTP status, or 0 when no response was received.</summary>
    public int StatusCode { get; private init; }

    /// <summary>Upstream response body or failure reason for non-<see cref="ApexM2MCallOutcome.Ok"/> outcomes.</summary>
    public string? Problem { get; private init; }

    public static ApexM2MRawCall<T> Succeeded(T response, int statusCode) =>
        new() { Outcome = ApexM2MCallOutcome.Ok, Response = response, StatusCode = statusCode };

    /// <summary>
    /// For HTTP errors and unparseable bodies, the Problem is the raw response body rather than a
    /// summary.
    /// </summary>
    public static ApexM2MRawCall<T> Failed(int statusCode, string problem) =>
        new() { Outcome = ApexM2MCallOutcome.Failed, StatusCode = statusCode, Problem = problem };

    /// <summary>
    /// StatusCode stays 0 because no response was received.
    /// </summary>
    public static ApexM2MRawCall<T> Unavailable(string problem) =>
        new() { Outcome = ApexM2MCallOutcome.Unavailable, Problem = problem };
}
