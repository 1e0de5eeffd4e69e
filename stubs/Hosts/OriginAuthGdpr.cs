// Stand-in for Origin Auth's data-protection endpoint, which the platform tells when a customer's
// personal data has been erased. Each notice is kept by its request id: the first is accepted (202), a
// repeat of the same request id is answered with the notice kept before (200), and a notice without an
// action, email or request id is refused (400).
using System.Collections.Concurrent;
using System.Text.Json;

namespace StubHosts;

public static class OriginAuthGdpr
{
    private static readonly ConcurrentDictionary<string, GdprNotice> Notices = new();

    /// <summary>POST /v1.0/security/gdpr: {action, email, requestId, timestamp} in, the kept notice out.</summary>
    public static void MapOriginAuthGdpr(this WebApplication app)
    {
        app.MapPost("/v1.0/security/gdpr", (JsonElement body) =>
        {
            string? Text(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value)
                                         && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            var (action, email, requestId) = (Text("action"), Text("email"), Text("requestId"));
            if (string.IsNullOrWhiteSpace(action) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(requestId))
                return Results.BadRequest(new { error = "action, email and requestId are required" });

            var notice = new GdprNotice(requestId, action, email, Text("timestamp"), DateTime.UtcNow);
            return Notices.TryAdd(requestId, notice)
                ? Results.Json(notice, statusCode: StatusCodes.Status202Accepted)
                : Results.Ok(Notices[requestId]);
        });
    }

    private sealed record GdprNotice(string RequestId, string Action, string Email, string? Timestamp, DateTime ReceivedAtUtc);
}
