// Stand-in for the Apex M2M API (the payment partner that sets merchants up for payments) under /apex/api/v1:
// an OAuth2 client-credentials token endpoint that checks the client id and secret, the merchant provisioning
// submission (bearer token required; a repeated Idempotency-Key with the same body answers 200 as a replay,
// with another body 409), and the status URL it hands back, whose state moves from "provisioning" to "active"
// as it is polled. The accepted client is apex:clientId / apex:clientSecret in this program's settings.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StubHosts;

public static class Apex
{
    /// <summary>How long a token lives, in seconds.</summary>
    private const int TokenLifetimeSeconds = 900;

    /// <summary>How many polls of the status URL a setup stays in "provisioning" before it is "active".</summary>
    private const int PollsUntilActive = 2;

    private static readonly ConcurrentDictionary<string, DateTime> Tokens = new();
    private static readonly ConcurrentDictionary<string, Provisioning> ByKey = new();
    private static readonly ConcurrentDictionary<string, Provisioning> ByRequestId = new();

    private sealed class Provisioning
    {
        public required string RequestId { get; init; }
        public required string MerchantId { get; init; }
        public required string ExternalId { get; init; }
        public required string BodyHash { get; init; }
        public required string StatusUrl { get; init; }
        public int Polls;

        public string State => Volatile.Read(ref Polls) >= PollsUntilActive ? "active" : "provisioning";

        public object Submission => new { request_id = RequestId, status = State, status_url = StatusUrl, local_id = MerchantId, external_id = ExternalId };
    }

    /// <summary>How many tokens have been issued since the stand-in started.</summary>
    public static int TokensIssued => Tokens.Count;

    public static void MapApex(this WebApplication app)
    {
        var clientId = app.Configuration["apex:clientId"] ?? "torrozo-platform";
        var clientSecret = app.Configuration["apex:clientSecret"] ?? "apex-stand-in-secret";
        var api = app.MapGroup("/apex/api/v1");

        api.MapPost("/auth/token", async (HttpRequest request) =>
        {
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            if (form?["grant_type"].ToString() != "client_credentials")
                return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
            // In this stub the client id and secret are read only from the form body, so a client
            // that sends them in an HTTP Basic Authorization header gets invalid_client. RFC 6749
            // has a token endpoint support HTTP Basic for clients issued a password.
            if (!FixedEquals(form["client_id"], clientId) || !FixedEquals(form["client_secret"], clientSecret))
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            Tokens[token] = DateTime.UtcNow.AddSeconds(TokenLifetimeSeconds);
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = TokenLifetimeSeconds, scope = form["scope"].ToString() });
        });

        api.MapPost("/merchants/provisioning", async (HttpRequest request) =>
        {
            if (!Authorized(request))
                return Problem(401, "A valid bearer token is required");
            var key = request.Headers["Idempotency-Key"].ToString();
            if (key.Length == 0)
                return Problem(400, "The Idempotency-Key header is required");
            using var reader = new StreamReader(request.Body);
            var body = await reader.ReadToEndAsync();
            string? externalId;
            try
            {
                using var document = JsonDocument.Parse(body);
                externalId = document.RootElement.TryGetProperty("external_id", out var id) && id.ValueKind == JsonValueKind.String
                    ? id.GetString() : null;
            }
            catch (JsonException)
            {
                return Problem(400, "The body is not JSON");
            }
            if (string.IsNullOrWhiteSpace(externalId))
                return Problem(422, "external_id is required");

            var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
            var requestId = $"req_{Guid.NewGuid():N}";
            var created = new Provisioning
            {
                RequestId = requestId,
                MerchantId = $"apx_m_{Guid.NewGuid():N}"[..22],
                ExternalId = externalId,
                BodyHash = hash,
                StatusUrl = $"{request.Scheme}://{request.Host}{request.PathBase}/apex/api/v1/merchants/provisioning/{requestId}"
            };
            var stored = ByKey.GetOrAdd(key, created);
            if (stored != created)
                return stored.BodyHash == hash
                    ? Results.Json(stored.Submission, statusCode: 200)
                    : Problem(409, "The Idempotency-Key was used with another request body");
            ByRequestId[requestId] = created;
            return Results.Json(created.Submission, statusCode: 202);
        });

        api.MapGet("/merchants/provisioning/{requestId}", (HttpRequest request, string requestId) =>
        {
            if (!Authorized(request))
                return Problem(401, "A valid bearer token is required");
            if (!ByRequestId.TryGetValue(requestId, out var provisioning))
                return Problem(404, $"Provisioning request {requestId} not found");
            Interlocked.Increment(ref provisioning.Polls);
            return Results.Json(new
            {
                request_id = provisioning.RequestId,
                state = provisioning.State,
                merchant_id = provisioning.MerchantId,
                status_url = provisioning.StatusUrl,
                blockers = Array.Empty<string>()
            });
        });
    }

    private static bool Authorized(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal)
               && Tokens.TryGetValue(header["Bearer ".Length..], out var expires) && expires > DateTime.UtcNow;
    }

    private static bool FixedEquals(string? given, string expected)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(given ?? ""), Encoding.UTF8.GetBytes(expected));

    private static IResult Problem(int status, string detail) => Results.Json(new { status, detail }, statusCode: status);
}
