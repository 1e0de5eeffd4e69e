// Stand-in for Origin Auth's enrolment API (/v1.0/enrollment): it keeps the enrolments and machine
// clients posted to it, answers reads from what it keeps, and honours Idempotency-Key: the same key
// with the same body replays the first answer, with another body it answers 409 IDEMPOTENCY_KEY_CONFLICT.
// Every call must carry a Bearer token (the operator's provisioning token). Bodies are snake_case JSON.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StubHosts;

public static class OriginAuthEnrolment
{
    private static readonly ConcurrentDictionary<string, JsonObject> Enrolments = new();
    private static readonly ConcurrentDictionary<string, (string Request, int Status, string Body)> Answers = new();

    public static void MapOriginAuthEnrolment(this WebApplication app)
    {
        var api = app.MapGroup("/v1.0/enrollment");
        // Any Authorization value that starts with "Bearer " and has at least one more character
        // passes, so the token itself is never checked here, while a real provider would validate
        // it.
        api.AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString() is { Length: > 7 } auth && auth.StartsWith("Bearer ")
                ? await next(context)
                : Error(401, "unauthorized", "A Bearer provisioning token is required."));

        api.MapPost("", (HttpRequest request, JsonObject body) => Idempotent(request, body, () =>
        {
            if (string.IsNullOrWhiteSpace((string?)body["contact_email"]))
                return (400, Fail("invalid_request", "contact_email is required."));
            var id = Guid.NewGuid().ToString("N");
            var enrolment = new JsonObject
            {
                ["enrollment_id"] = id,
                ["status"] = "active",
                ["mode"] = "sandbox",
                ["contact_email"] = (string?)body["contact_email"],
                ["contact_name"] = (string?)body["contact_name"],
                ["organisation"] = (string?)body["organisation"],
                ["region"] = (string?)body["region"],
                ["created_at"] = DateTime.UtcNow.ToString("O"),
                ["clients"] = new JsonArray()
            };
            Enrolments[id] = enrolment;
            return (201, enrolment.ToJsonString());
        }));

        api.MapPost("/{id}/clients", (string id, HttpRequest request, JsonObject body) => Idempotent(request, body, () =>
        {
            if (!Enrolments.TryGetValue(id, out var enrolment))
                return (404, Fail("not_found", $"No enrollment {id}."));
            var scopes = body["scopes"] as JsonArray;
            if (string.IsNullOrWhiteSpace((string?)body["client_name"]) || scopes is not { Count: > 0 })
                return (400, Fail("invalid_request", "client_name and at least one scope are required."));
            var client = new JsonObject
            {
                ["client_id"] = Guid.NewGuid().ToString("N"),
                ["enrollment_id"] = id,
                ["client_name"] = (string?)body["client_name"],
                ["description"] = (string?)body["description"],
                ["scopes"] = scopes.DeepClone()
            };
            lock (enrolment)
                enrolment["clients"]!.AsArray().Add(client.DeepClone());
            return (201, client.ToJsonString());
        }));

        api.MapGet("/{id}", (string id) =>
        {
            if (!Enrolments.TryGetValue(id, out var enrolment))
                return Error(404, "not_found", $"No enrollment {id}.");
            lock (enrolment)
                return Results.Content(enrolment.ToJsonString(), "application/json");
        });
    }

    /// <summary>Runs the call once per idempotency key; the same key replays its answer, or conflicts when the request differs.</summary>
    private static IResult Idempotent(HttpRequest request, JsonObject body, Func<(int Status, string Body)> handle)
    {
        var key = request.Headers["Idempotency-Key"].ToString();
        var fingerprint = request.Path + " " + body.ToJsonString();
        (string Request, int Status, string Body) answer;
        lock (Answers)
        {
            if (string.IsNullOrWhiteSpace(key) || !Answers.TryGetValue(key, out answer))
            {
                var (status, json) = handle();
                answer = (fingerprint, status, json);
                if (!string.IsNullOrWhiteSpace(key))
                    Answers[key] = answer;
            }
        }
        return answer.Request == fingerprint
            ? Results.Content(answer.Body, "application/json", statusCode: answer.Status)
            : Error(409, "IDEMPOTENCY_KEY_CONFLICT", "The idempotency key was used with a different request.");
    }

    private static string Fail(string code, string message)
        => JsonSerializer.Serialize(new Dictionary<string, string> { ["error"] = code, ["error_description"] = message });

    private static IResult Error(int status, string code, string message)
        => Results.Content(Fail(code, message), "application/json", statusCode: status);
}
