/*
 * Defines the caller-facing contract: an outcome enum, a result envelope built only through its
 * factories, and the client interface. The envelope's Outcome decides which fields are set. Ok,
 * Replayed and Accepted carry a response and status, while Failed and Unavailable carry only a
 * Problem, so callers never see the upstream status of a failed call. Submissions report Replayed
 * or Accepted rather than Ok, and status polls report Ok.
 */
namespace TorroZo.Services.Platform.Biz.Apex;

/// <summary>Outcome classification for an Apex M2M call — the degraded-mode contract.</summary>
public enum ApexM2MCallOutcome
{
    /// <summary>Apex responded successfully.</summary>
    Ok,

    /// <summary>The request was refused (SSRF block or a non-success response).</summary>
    Failed,

    /// <summary>Apex is unreachable / timed out — the operation degrades rather than throwing.</summary>
    Unavailable,

    /// <summary>Apex answered with 200 for a provisioning submission, i.e. a replay of an earlier request.</summary>
    Replayed,

    /// <summary>Apex accepted a provisioning submission with a non-200 success status.</summary>
    Accepted
};

/// <summary>Single outcome envelope for an Apex M2M call. Transport failures surface as results, never exceptions.</summary>
public sealed class ApexM2MCallResult<T> where T : class
{
    /// <summary>
    /// Every setter is a private init, so the static factories below are the only way to build a
    /// result.
    /// </summary>
    public ApexM2MCallOutcome Outcome { get; private init; }

    public T? Response { get; private init; }

    /// <summary>Upstream HTTP status when applicable, else <see langword="null"/>.</summary>
    public int? StatusCode { get; private init; }

    /// <summary>Reason for non-<see cref="ApexM2MCallOutcome.Ok"/> outcomes.</summary>
    public string? Problem { get; private init; }

    /// <summary>
    /// Produced by status polls; submissions map their success to Replayed or Accepted instead.
    /// </summary>
    public static ApexM2MCallResult<T> Ok(T response, int statusCode) =>
        new() { Outcome = ApexM2MCallOutcome.Ok, Response = response, StatusCode = statusCode };

    public static ApexM2MCallResult<T> Replayed(T response, int statusCode) =>
        new() { Outcome = ApexM2MCallOutcome.Replayed, Response = response, StatusCode = statusCode };

    public static ApexM2MCallResult<T> Accepted(T response, int statusCode) =>
        new() { Outcome = ApexM2MCallOutcome.Accepted, Response = response, StatusCode = statusCode };

    /// <summary>
    /// StatusCode stays null here even when an upstream response existed.
    /// </summary>
    public static ApexM2MCallResult<T> Failed(string problem) =>
        new() { Outcome = ApexM2MCallOutcome.Failed, Problem = problem };

    /// <summary>
    /// Also used for SSRF rejections of the base URL and for submissions that returned no parsed
    /// response.
    /// </summary>
    public static ApexM2MCallResult<T> Unavailable(string problem) =>
        new() { Outcome = ApexM2MCallOutcome.Unavailable, Problem = problem };
}

/// <summary>
/// Service for the TorroZo → Apex M2M integration. Returns <see cref="ApexM2MCallResult{T}"/> envelopes rather than
/// raw <c>HttpResponseMessage</c>s so callers never assume a remote success.
/// </summary>
/// <remarks>
/// <para><b>v1 scope is merchant provisioning only</b>: submission and status polling.</para>
/// <para><b>Trust boundary</b>: base URL and credentials live in <see cref="TorroZo.Biz.Apex.ApexIntegrationOptions"/>
/// and outbound targets are screened by <see cref="TorroZo.Biz.Apex.ApexSsrfPolicy"/>. Response payloads returned by
/// Apex are external input and must be revalidated by the caller before use.</para>
/// </remarks>
public interface IApexM2MClient
{
    /// <summary>
    /// Whether the client has the minimum configuration to act against Apex. Unconfigured is a <em>valid</em> state,
    /// not a fault.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Submits a merchant provisioning request. The caller supplies an <paramref name="idempotencyKey"/> and is
    /// responsible for persisting the Apex reference returned on the submission so provisioning is recoverable
    /// across a degraded window.
    /// </summary>
    Task<ApexM2MCallResult<ApexProvisioningSubmission>> SubmitMerchantProvisioningAsync(
        ApexMerchantProvisioningRequest request,
        string? idempotencyKey,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Polls the provisioning status at the status URL returned by a previous submission. The URL passes the SSRF
    /// policy before any request is issued.
    /// </summary>
    Task<ApexM2MCallResult<ApexProvisioningStatus>> GetProvisioningStatusAsync(
        string statusUrl,
        CancellationToken cancellationToken = default);
}
