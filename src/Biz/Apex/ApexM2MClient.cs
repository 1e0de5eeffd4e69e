/*
 * Wraps an OAuth2 client-credentials token flow and two provisioning calls behind result envelopes
 * instead of exceptions. Submissions join a configured path to the screened base URL, while status
 * polls screen the caller's absolute URL. Both then go through SendValidatedAsync, which fetches a
 * bearer token, sends on the named factory client, and maps HTTP errors, bad JSON and transport
 * exceptions to raw outcomes. One volatile token field is shared by all calls on an instance and
 * refreshed under a semaphore only when missing or near expiry. Every request URL, the token
 * endpoint included, passes the SSRF policy first.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Biz.Apex;

namespace TorroZo.Services.Platform.Biz.Apex;

/// <summary>
/// OAuth2 client-credentials client for the Apex M2M API. Obtains and caches the bearer token and exposes the narrow
/// merchant-provisioning surface the v1 integration needs: submit a merchant provisioning request and poll its
/// status.
/// </summary>
/// <remarks>
/// <para>Graceful degradation: transient failure (Apex unreachable / timeout) is caught and surfaced as an
/// <see cref="ApexM2MCallOutcome.Unavailable"/> result rather than thrown, and a non-success status is surfaced as a
/// failed result, so the flow that calls this service never faults just because the partner service is down — the
/// business operation degrades instead.</para>
/// <para>SSRF: the configured base URL and any caller-supplied target (e.g. a status URL returned by Apex) pass
/// through <see cref="ApexSsrfPolicy"/> before any request is issued; a rejected target returns a non-success result
/// with the rejection reason and never reaches the network.</para>
/// </remarks>
public class ApexM2MClient : IApexM2MClient
{
    /// <summary>The named <see cref="HttpClient"/> this client resolves from <see cref="IHttpClientFactory"/>.</summary>
    private const string HttpClientName = "ApexM2M";

    /// <summary>Upper bound placed on <c>expires_in</c> values returned by Apex before we trust them.</summary>
    private static readonly TimeSpan MaxTokenLifetime = TimeSpan.FromMinutes(15);

    /// <summary>Refresh the token this long before its reported expiry to avoid mid-request expiry rejections.</summary>
    private static readonly TimeSpan TokenRefreshSkew = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. With WhenWritingNull, a
    /// request whose DisplayName or Metadata is null omits those keys rather than sending JSON
    /// null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ApexIntegrationOptions _options;
    private readonly ILogger<ApexM2MClient> _logger;
    /// <summary>
    /// Serialises token refresh so that concurrent callers cause one token request. The volatile
    /// field below is read without the lock on the fast path and written only while the lock is
    /// held.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    private volatile ApexM2MTokenState? _tokenState;

    /// <summary>
    /// Creates the client. Token issuance and outbound calls run on the named <c>"ApexM2M"</c> HTTP client
    /// resolved from <see cref="IHttpClientFactory"/>.
    /// </summary>
    public ApexM2MClient(
        IHttpClientFactory httpClientFactory,
        IOptions<ApexIntegrationOptions> options,
        ILogger<ApexM2MClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        // Options are read once here, so configuration changes after construction are not seen by
        // this instance.
        _options = options.Value;
        _logger = logger;
    }

    /// <inheritdoc />
    public bool IsConfigured =>
        _options.Enabled &&
        !string.IsNullOrWhiteSpace(_options.BaseUrl) &&
        !string.IsNullOrWhiteSpace(_options.ClientId) &&
        !string.IsNullOrWhiteSpace(_options.ClientSecret);

    /// <inheritdoc />
    public async Task<ApexM2MCallResult<ApexProvisioningSubmission>> SubmitMerchantProvisioningAsync(
        ApexMerchantProvisioningRequest request,
        string? idempotencyKey,
        CancellationToken cancellationToken = default)
    {
        // A missing path throws InvalidOperationException before any request. Nothing in this
        // method catches it, so unlike transport failures it reaches the caller.
        var path = ResolveProvisioningPath();
        var call = await SendJsonAsync<object?, ApexProvisioningSubmission>(
            HttpMethod.Post,
            path,
            request,
            idempotencyKey,
            cancellationToken);

        // A Failed call, such as one from a non-success status, is reported here as Failed; any
        // other call without a parsed response is reported as Unavailable. Each carries that
        // call's Problem text, which for an HTTP error is the response body.
        if (call.Outcome == ApexM2MCallOutcome.Failed)
        {
            return ApexM2MCallResult<ApexProvisioningSubmission>.Failed(
                call.Problem ?? "Apex call failed.");
        }

        if (call.Outcome == ApexM2MCallOutcome.Unavailable || call.Response is null)
        {
            return ApexM2MCallResult<ApexProvisioningSubmission>.Unavailable(
                call.Problem ?? "Apex is unavailable.");
        }

        // Success splits on the exact status: 200 becomes Replayed, and any other success such as
        // 201 or 202 becomes Accepted. StatusCode is non-null because SendJsonAsync returns a
        // response only with Ok.
        return call.StatusCode == (int)HttpStatusCode.OK
            ? ApexM2MCallResult<ApexProvisioningSubmission>.Replayed(call.Response, call.StatusCode.Value)
            : ApexM2MCallResult<ApexProvisioningSubmission>.Accepted(call.Response, call.StatusCode.Value);
    }

    /// <inheritdoc />
    public async Task<ApexM2MCallResult<ApexProvisioningStatus>> GetProvisioningStatusAsync(
        string statusUrl,
        CancellationToken cancellationToken = default)
    {
        // status_url comes back on the submission response and is cached by callers, so it gets the same SSRF
        // screen as the configured base URL before the status poll is issued.
        var ssrf = ApexSsrfPolicy.ValidateOutboundUrl(statusUrl, _options);
        // A rejected status URL yields Failed, whereas a rejected base URL in SendJsonAsync yields
        // Unavailable.
        if (!ssrf.IsAllowed || ssrf.ValidatedUri is null)
        {
            _logger.LogWarning(
                "Refusing outbound Apex status call: {Reason}",
                ssrf.RejectionReason);
            return ApexM2MCallResult<ApexProvisioningStatus>.Failed(
                ssrf.RejectionReason ?? "URL rejected by SSRF policy.");
        }

        // The screened URI is used as is, not resolved against the base URL, so an absolute status
        // URL on any host the policy accepts is called.
        var call = await SendValidatedAsync<ApexProvisioningStatus>(
            HttpMethod.Get,
            ssrf.ValidatedUri,
            body: null,
            idempotencyKey: null,
            cancellationToken);

        // Ok always has a non-null Response, because the raw layer reports Ok only after a
        // non-null parse. The upstream status of a Failed call is dropped, since the Failed result
        // has no status.
        return call.Outcome switch
        {
            ApexM2MCallOutcome.Unavailable =>
                ApexM2MCallResult<ApexProvisioningStatus>.Unavailable(call.Problem ?? "Apex is unavailable."),
            ApexM2MCallOutcome.Failed =>
                ApexM2MCallResult<ApexProvisioningStatus>.Failed(call.Problem ?? "Apex call failed."),
            _ => ApexM2MCallResult<ApexProvisioningStatus>.Ok(call.Response!, call.StatusCode),
        };
    }

    private string ResolveProvisioningPath()
    {
        var configured = _options.MerchantProvisioningPath;
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }

        throw new InvalidOperationException(
            "Apex merchant provisioning path is not configured (torrozo:apex:merchantProvisioningPath); the " +
            "integration cannot submit provisioning requests until it is set.");
    }

    private async Task<ApexM2MCallResult<TResponse>> SendJsonAsync<TRequest, TResponse>(
        HttpMethod method,
        string path,
        TRequest? body,
        string? idempotencyKey,
        CancellationToken ct)
        where TResponse : class
    {
        // SSRF guard: the configured base URL passes through the shared policy before any request is issued.
        var ssrf = ApexSsrfPolicy.ValidateOutboundUrl(_options.BaseUrl, _options);
        if (!ssrf.IsAllowed || ssrf.ValidatedUri is null)
        {
            _logger.LogWarning(
                "Refusing outbound Apex call to {Path}: {Reason}",
                path,
                ssrf.RejectionReason);
            return ApexM2MCallResult<TResponse>.Unavailable(
                ssrf.RejectionReason ?? "Base URL rejected by SSRF policy.");
        }

        var target = new Uri(ssrf.ValidatedUri, path);
        var call = await SendValidatedAsync<TResponse>(method, target, body, idempotencyKey, ct);

        // The raw layer produces only Ok, Failed or Unavailable, so the discard arm in practice
        // handles Unavailable.
        return call.Outcome switch
        {
            ApexM2MCallOutcome.Ok => ApexM2MCallResult<TResponse>.Ok(call.Response!, call.StatusCode),
            ApexM2MCallOutcome.Failed => ApexM2MCallResult<TResponse>.Failed(call.Problem ?? "Apex call failed."),
            _ => ApexM2MCallResult<TResponse>.Unavailable(call.Problem ?? "Apex call is unavailable."),
        };
    }

    /// <summary>
    /// Issues one outbound request to a target already screened by <see cref="ApexSsrfPolicy"/>. Every failure path
    /// is mapped to a non-throwing result so callers stay inside the graceful-degradation contract.
    /// </summary>
    private async Task<ApexM2MRawCall<TResponse>> SendValidatedAsync<TResponse>(
        HttpMethod method,
        Uri validatedTarget,
        object? body,
        string? idempotencyKey,
        CancellationToken ct)
        where TResponse : class
    {
        // The token is fetched before the try block, and a null token is reported as Unavailable
        // without sending anything.
        var accessToken = await GetAccessTokenAsync(ct);
        if (accessToken is null)
        {
            return ApexM2MRawCall<TResponse>.Unavailable(
                "Apex access token could not be obtained (client unconfigured or unreachable).");
        }

        try
        {
            // Resolved from the factory, with the request timeout clamped to 1–60 seconds.
            var httpClient = _httpClientFactory.CreateClient(HttpClientName);
            // The clamp bounds the configured timeout: 0 becomes 1 second, 300 becomes 60, and 30
            // stays 30. It is set on the client instance just created.
            httpClient.Timeout = TimeSpan.FromSeconds(Math.Clamp(_options.RequestTimeoutSeconds, 1, 60));

            using var request = new HttpRequestMessage(method, validatedTarget);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (idempotencyKey is not null)
            {
                request.Headers.Add("Idempotency-Key", idempotencyKey);
            }

            if (body is not null)
            {
                request.Content = JsonContent.Create(body, options: JsonOptions);
            }

            using var response = await httpClient.SendAsync(request, ct);
            // The body is read before the status check so that a non-success response carries its
            // text as the Problem.
            var content = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                // Only host plus path and query are logged, never the body or headers.
                _logger.LogWarning(
                    "Apex call to {Target} returned {StatusCode}",
                    validatedTarget.Host + validatedTarget.PathAndQuery,
                    (int)response.StatusCode);
                return ApexM2MRawCall<TResponse>.Failed((int)response.StatusCode, content);
            }

            TResponse? parsed;
            try
            {
                parsed = JsonSerializer.Deserialize<TResponse>(content, JsonOptions);
            }
            catch (JsonException ex)
            {
                _logger.LogError(
                    ex,
                    "Apex response from {Path} was not parseable as {Type}",
                    validatedTarget.PathAndQuery,
                    typeof(TResponse).Name);
                // A success status with unparseable content is still Failed and keeps its status,
                // for example Failed(200, body).
                return ApexM2MRawCall<TResponse>.Failed((int)response.StatusCode, content);
            }

            // A literal JSON null deserialises to null and is likewise treated as Failed.
            return parsed is null
                ? ApexM2MRawCall<TResponse>.Failed((int)response.StatusCode, content)
                : ApexM2MRawCall<TResponse>.Succeeded(parsed, (int)response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Graceful degradation: transient failures never propagate to the calling flow.
            _logger.LogWarning(ex, "Apex M2M call to {Host} failed; integration operates in degraded mode",
                validatedTarget.Host);
            // TaskCanceledException covers the HttpClient timeout. Caller cancellation is caught
            // here too, so a cancelled request comes back as Unavailable instead of throwing.
            return ApexM2MRawCall<TResponse>.Unavailable(
                "Apex is unreachable; the operation can be resumed when the pair recovers.");
        }
    }

    /// <summary>
    /// Returns the cached bearer token, refreshing it (under a process-local exclusion lock) when it is missing or
    /// within <see cref="TokenRefreshSkew"/> of expiry. Returns <see langword="null"/> when the token endpoint is
    /// unreachable, misconfigured, or refuses the client.
    /// </summary>
    private async Task<string?> GetAccessTokenAsync(CancellationToken ct)
    {
        var current = _tokenState;
        // A token is reused only while its expiry is more than 60 seconds away. One expiring at
        // 12:10:00 is reused at 12:08:59 but refreshed from 12:09:00 onward.
        if (current is not null && current.ExpiresAtUtc > DateTime.UtcNow + TokenRefreshSkew)
        {
            return current.AccessToken;
        }

        // Callers that miss the fast path queue here. Cancellation while waiting throws before the
        // lock is held, so the finally below is not reached.
        await _tokenLock.WaitAsync(ct);
        try
        {
            // Another thread may have refreshed while we waited for the lock — avoid a redundant token round-trip.
            current = _tokenState;
            if (current is not null && current.ExpiresAtUtc > DateTime.UtcNow + TokenRefreshSkew)
            {
                return current.AccessToken;
            }

            var refreshed = await RequestTokenAsync(ct);
            if (refreshed is null)
            {
                // A failed refresh returns null even if the stored token has not yet expired, and
                // it leaves the stored state unchanged.
                return null;
            }

            _tokenState = refreshed;
            return refreshed.AccessToken;
        }
        finally
        {
            // Released in finally so that an exception from the token request cannot leave later
            // callers blocked.
            _tokenLock.Release();
        }
    }

    private async Task<ApexM2MTokenState?> RequestTokenAsync(CancellationToken ct)
    {
        // The token endpoint is part of the integration too — screen it before issuing anything.
        var tokenEndpoint = _options.TokenEndpoint;
        if (string.IsNullOrWhiteSpace(tokenEndpoint) && !string.IsNullOrWhiteSpace(_options.BaseUrl))
        {
            tokenEndpoint = new Uri(new Uri(_options.BaseUrl), "/api/v1/auth/token").ToString();
        }

        // If neither setting is present, the blank endpoint is passed to the policy as is.
        var ssrf = ApexSsrfPolicy.ValidateOutboundUrl(tokenEndpoint, _options);
        if (!ssrf.IsAllowed || ssrf.ValidatedUri is null)
        {
            _logger.LogWarning(
                "Apex token endpoint rejected by SSRF policy: {Reason}",
                ssrf.RejectionReason);
            return null;
        }

        try
        {
            // Resolved from the factory, with the request timeout clamped to 1–60 seconds.
            var httpClient = _httpClientFactory.CreateClient(HttpClientName);
            httpClient.Timeout = TimeSpan.FromSeconds(Math.Clamp(_options.RequestTimeoutSeconds, 1, 60));

            using var request = new HttpRequestMessage(HttpMethod.Post, ssrf.ValidatedUri);
            // Missing client id, secret or audience are sent as empty strings, and scopes are
            // joined with spaces, so read and write give 'read write'.
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = _options.ClientId ?? string.Empty,
                ["client_secret"] = _options.ClientSecret ?? string.Empty,
                ["scope"] = string.Join(' ', _options.Scopes),
                ["audience"] = _options.Audience ?? string.Empty,
            });

            using var response = await httpClient.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Apex token endpoint returned {StatusCode}", (int)response.StatusCode);
                return null;
            }

            var payload = await response.Content.ReadFromJsonAsync<ApexTokenResponse>(JsonOptions, ct);
            // A response without an access token is treated like a refusal.
            if (payload is null || string.IsNullOrWhiteSpace(payload.AccessToken))
            {
                return null;
            }

            // expires_in is clamped to 30–900 seconds: 3600 becomes 900 and 0 becomes 30. A
            // lifetime of 60 seconds or less already falls inside the refresh skew, so such a
            // token is requested again on every call.
            var lifetime = TimeSpan.FromSeconds(Math.Clamp(payload.ExpiresIn, 30, (int)MaxTokenLifetime.TotalSeconds));
            return new ApexM2MTokenState(payload.AccessToken, DateTime.UtcNow.Add(lifetime));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
                                            or JsonException)
        {
            // JsonException is caught here as well because the token body is parsed inside the try
            // block.
            _logger.LogWarning(ex, "Apex token request failed; integration operates in degraded mode");
            return null;
        }
    }
}
