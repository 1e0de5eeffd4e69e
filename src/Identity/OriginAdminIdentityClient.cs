using System;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme;

namespace TorroZo.Services.Platform.Identity;

// ── Passthrough: Origin Admin status codes + raw body ──

/// <summary>
/// Outcome of an Origin Admin call, passed through by an admin route.
/// Carries the Origin <c>HttpStatusCode</c>, the raw (PascalCase) body, and the
/// origin-owned error code/message — no reshaping, no new error vocabulary.
/// Written as a positional record and therefore deconstructible.
/// </summary>
public sealed record OriginAuthResult(HttpStatusCode StatusCode, string? RawBody,
    string? ErrorCode, string? ErrorMessage, bool IsSuccess)
{
    /// <summary>Successful call — Origin's PascalCase body.</summary>
    public static OriginAuthResult Success(HttpStatusCode status, string? body) =>
        new(status, body, null, null, true);

    /// <summary>Failed call — Origin's error code/message for the audit trail.</summary>
    public static OriginAuthResult Failure(HttpStatusCode status, string? body,
        string? code, string? message) =>
        new(status, body, code, message, false);
}

// ── Origin Admin request bodies — camelCase ───

/// <summary>contactName/contactEmail/organisation/region — org-self-service enrollment.</summary>
public sealed class OriginEnrollmentRequest
{
    /// <summary>Contact name — JSON key <c>contactName</c>.</summary>
    public string? ContactName { get; init; }

    /// <summary>Contact email — JSON key <c>contactEmail</c>. REQUIRED.</summary>
    public string ContactEmail { get; init; } = string.Empty;

    /// <summary>Organisation display name — JSON key <c>organisation</c>.</summary>
    public string? Organisation { get; init; }

    /// <summary>Optional region classification — JSON key <c>region</c>.</summary>
    public string? Region { get; init; }
}

/// <summary>clientName/description/scopes — org-self-service machine client.</summary>
public sealed class OriginMachineClientRequest
{
    /// <summary>Client name — JSON key <c>clientName</c>. REQUIRED.</summary>
    public string ClientName { get; init; } = string.Empty;

    /// <summary>Optional description — JSON key <c>description</c>.</summary>
    public string? Description { get; init; }

    /// <summary>
    /// REQUIRED explicit grant — JSON key <c>scopes</c>.
    /// </summary>
    public string[] Scopes { get; init; } = Array.Empty<string>();
}
