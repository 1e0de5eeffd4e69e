/*
 * Sends enrolment, machine-client registration and enrolment lookup calls to an external auth
 * service through a named HttpClient. Each public method builds a relative path and, for writes, a
 * dictionary payload, and then hands off to SendAsync. SendAsync first checks the configured base
 * URL and provisioning token. It then attaches the token as a Bearer credential, adds any
 * idempotency key as a header, and sends the request. Success and most failures come back as an
 * OriginAuthResult holding the raw body; only a 409 carrying the idempotency-conflict error code
 * is thrown. Configuration is read again on every call, and no state is kept between calls.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Slm;

namespace TorroZo.Services.Platform.Identity;

/// <summary>
/// <see cref="IOriginAuthClient"/> implementation over the Origin Auth /v1.0
/// enrollment surface.
///
/// Authentication is the operator-supplied <c>provisioningToken</c> as a
/// Bearer credential. The token must declare its expiry, and it is rejected
/// if it has expired or if it expires more than 1h ahead.
///
/// This client uses a plain HttpClient; the enrollment JSON is snake_case.
/// </summary>
public class OriginAuthClient(
    IHttpClientFactory httpClientFactory,
    IOriginAuthConfigProvider configProvider,
    ILogger<OriginAuthClient> logger) : IOriginAuthClient, IScopedService, IOEliteService
{
    /// <summary>
    /// The name passed to IHttpClientFactory.CreateClient, so any handlers or base address
    /// registered under this name apply to every call made here.
    /// </summary>
    public const string HttpClientName = "OriginAuth";

    /// <summary>
    /// The limit is measured from now to the declared expiry in configuration, not read from the
    /// token itself, which is sent as an opaque string.
    /// </summary>
    private static readonly TimeSpan ProvisioningTokenMaxTtl = TimeSpan.FromHours(1);

    /// <summary>
    /// PropertyNamingPolicy does not rename dictionary keys, so the payload keys below go out
    /// exactly as written; the policy only affects nested objects.
    /// </summary>
    private readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    public async Task<OriginAuthResult> EnrollAsync(
        OriginEnrollmentRequest request, string idempotencyKey, CancellationToken cancellationToken = default)
    {
        // No ignore condition is set, so a null field is written as a JSON null rather than left
        // out.
        var payload = new Dictionary<string, object?>
        {
            ["contact_email"] = request.ContactEmail,
            ["contact_name"] = request.ContactName,
            ["organisation"] = request.Organisation,
            ["region"] = request.Region
        };

        // The idempotency key travels as the Idempotency-Key header, as it does
        // for the machine-client registration.
        return await SendAsync(HttpMethod.Post, "/v1.0/enrollment", payload, idempotencyKey, cancellationToken);
    }

    public async Task<OriginAuthResult> RegisterMachineClientAsync(
        string enrollmentId, OriginMachineClientRequest request, string idempotencyKey, CancellationToken cancellationToken = default)
    {
        // The check runs before token validation or any request, so a blank id never reaches the
        // network.
        if (string.IsNullOrWhiteSpace(enrollmentId))
        {
            throw new TorroZoException("Enrollment id is required for machine-client registration.",
                "INVALID_REQUEST", null, (int)HttpStatusCode.BadRequest);
        }

        var payload = new Dictionary<string, object?>
        {
            ["client_name"] = request.ClientName,
            ["scopes"] = request.Scopes,
            ["description"] = request.Description
        };

        // Escaping keeps the id inside one path segment; for example "a/b" becomes "a%2Fb".
        return await SendAsync(
            HttpMethod.Post, $"/v1.0/enrollment/{Uri.EscapeDataString(enrollmentId)}/clients",
            payload, idempotencyKey, cancellationToken);
    }

    /// <summary>
    /// Uses GET with no body and no idempotency key, so SendAsync sends neither content nor that
    /// header.
    /// </summary>
    public async Task<OriginAuthResult> GetEnrollmentAsync(
        string enrollmentId, CancellationToken cancellationToken = default)
    {
        // A read carries no Idempotency-Key.
        return await SendAsync(
            HttpMethod.Get, $"/v1.0/enrollment/{Uri.EscapeDataString(enrollmentId)}",
            payload: null, idempotencyKey: null, cancellationToken);
    }

    private async Task<OriginAuthResult> SendAsync(
        HttpMethod method, string path, object? payload, string? idempotencyKey, CancellationToken ct)
    {
        // The config is validated before a client is created, so an invalid token never goes on
        // the wire.
        var config = configProvider.OriginAuth;
        EnsureProvisioningTokenValid(config);

        var client = httpClientFactory.CreateClient(HttpClientName);
        // The config URL is used only when the named client has no base address of its own. The
        // relative path is resolved against whichever base address applies.
        client.BaseAddress ??= new Uri(config.BaseUrl);

        using var request = new HttpRequestMessage(method, path);
        // The operator's provisioning token is the Bearer credential (treated as
        // opaque; rejected if it arrives with TTL > 1h).
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.ProvisioningToken);
        // A whitespace-only key counts as absent and sends no header.
        if (!string.IsNullOrWhiteSpace(idempotencyKey))
        {
            request.Headers.Add("Idempotency-Key", idempotencyKey);
        }
        if (payload is not null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(payload, _json), Encoding.UTF8, "application/json");
        }

        // Only whether a key is present is logged; the key and the token are never written to the
        // log.
        logger.LogInformation("Origin Auth call {Method} {Path} (idempotencyKey present: {HasKey})",
            method.Method, path, !string.IsNullOrWhiteSpace(idempotencyKey));

        using var response = await client.SendAsync(request, ct);
        var body = response.Content is null ? null : await response.Content.ReadAsStringAsync(ct);

        // Any 2xx status returns the body unparsed; callers deserialise it themselves.
        if (response.IsSuccessStatusCode)
        {
            return OriginAuthResult.Success(response.StatusCode, body);
        }

        // ParseError never throws, so a failure with an unreadable body still yields a Failure
        // result with null code and description.
        var (errorCode, description) = ParseError(body);
        logger.LogWarning("Origin Auth call failed: {Method} {Path} → {Status} ({Code})",
            method.Method, path, (int)response.StatusCode, errorCode ?? "unspecified");

        // IDEMPOTENCY_KEY_CONFLICT is a hard stop: the SAME key reused with a
        // DIFFERENT payload. The caller must mint a fresh key rather than
        // replay the same one.
        if (response.StatusCode == HttpStatusCode.Conflict &&
            string.Equals(errorCode, "IDEMPOTENCY_KEY_CONFLICT", StringComparison.OrdinalIgnoreCase))
        {
            // Only a 409 whose error code matches this value, in any case, is thrown. Every other
            // 409 falls through and is returned as a Failure.
            throw new IdempotencyKeyConflictException(idempotencyKey ?? string.Empty);
        }

        // All other non-success statuses are returned, not thrown, so callers must check the
        // result.
        return OriginAuthResult.Failure(response.StatusCode, body, errorCode, description);
    }

    /// <summary>
    /// The checks run in a fixed order: base URL, token present, expiry declared, expiry no more
    /// than 1h ahead, then expiry not yet passed.
    /// </summary>
    private static void EnsureProvisioningTokenValid(OriginAuthConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.BaseUrl))
        {
            throw new TorroZoException(
                "Origin Auth base URL is not configured (nexus:originAuth:baseUrl).",
                "ORIGIN_AUTH_UNCONFIGURED", null, (int)HttpStatusCode.InternalServerError);
        }

        if (string.IsNullOrWhiteSpace(config.ProvisioningToken))
        {
            throw new TorroZoException(
                "Origin Auth provisioning token is not configured (nexus:originAuth:provisioningToken). " +
                "The XIP-1 pair lane refuses to operate without bootstrap trust (doc 19 §4.2).",
                "ORIGIN_AUTH_UNCONFIGURED", null, (int)HttpStatusCode.InternalServerError);
        }

        if (config.ProvisioningTokenExpiresAtUtc is not { } expiresAt)
        {
            throw new TorroZoException(
                "Origin Auth provisioning token expiry is not declared (nexus:originAuth:provisioningTokenExpiresAtUtc). " +
                "An undated provisioning token is treated as expired (fail-closed; TTL ≤ 1h per ADR-0005 #5).",
                "ORIGIN_AUTH_TOKEN_EXPIRED", null, (int)HttpStatusCode.Unauthorized);
        }

        // Worked example: an expiry 90 minutes ahead gives 1h30 > 1h and is refused. An expiry 30
        // minutes ahead passes this check. An expiry 5 minutes in the past gives a negative span,
        // passes here, and is caught by the next check.
        if (expiresAt - DateTime.UtcNow > ProvisioningTokenMaxTtl)
        {
            throw new TorroZoException(
                "Origin Auth provisioning token expiry exceeds the 1h pair-lane ceiling; refusing to use it.",
                "ORIGIN_AUTH_TOKEN_TTL_EXCEEDED", null, (int)HttpStatusCode.InternalServerError);
        }

        // An expiry exactly equal to now already counts as expired.
        if (expiresAt <= DateTime.UtcNow)
        {
            throw new TorroZoException(
                "Origin Auth provisioning token has expired. Mint a fresh token from the platform provision ring.",
                "ORIGIN_AUTH_TOKEN_EXPIRED", null, (int)HttpStatusCode.Unauthorized);
        }
    }

    /// <summary>
    /// Reads "error" only when it is a JSON string. For the description, "error_description" is
    /// preferred over "message"; for example {"error":"X","message":"m"} gives ("X","m"). A body
    /// that is not JSON, or whose root is not an object, makes parsing or TryGetProperty throw, and
    /// the catch returns (null, null).
    /// </summary>
    private static (string? Code, string? Description) ParseError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var code = root.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()
                : null;
            string? description = null;
            if (root.TryGetProperty("error_description", out var ed) && ed.ValueKind == JsonValueKind.String)
            {
                description = ed.GetString();
            }
            else if (root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
            {
                description = m.GetString();
            }
            return (code, description);
        }
        catch
        {
            return (null, null);
        }
    }
}
