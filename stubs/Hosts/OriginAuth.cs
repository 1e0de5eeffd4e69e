// Stand-in for Origin Auth, the sign-in service: it holds one RSA signing key, serves it as a JWKS
// document and signs tokens for the claims it is given, so that tokens can be made for tries and tests.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.IdentityModel.Tokens;

namespace StubHosts;

public static class OriginAuth
{
    private static readonly RsaSecurityKey SigningKey = new(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };

    /// <summary>
    /// GET /.well-known/jwks.json: the public signing key.
    /// POST /origin/tokens: a JSON object of claims in, {"token": "..."} out, signed RS256. "iss" defaults to
    /// this host's address, "iat" to now and "exp" to an hour from now.
    /// </summary>
    public static void MapOriginAuth(this WebApplication app)
    {
        app.MapGet("/.well-known/jwks.json", () =>
        {
            var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(SigningKey);
            return Results.Json(new { keys = new[] { new { kty = jwk.Kty, use = "sig", alg = "RS256", kid = jwk.Kid, n = jwk.N, e = jwk.E } } });
        });

        app.MapPost("/origin/tokens", (HttpRequest request, Dictionary<string, JsonElement> claims) =>
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var payload = new JwtPayload();
            foreach (var (name, value) in claims)
                payload[name] = value.ValueKind switch
                {
                    JsonValueKind.Number => value.GetInt64(),
                    JsonValueKind.String => value.GetString()!,
                    _ => value.ToString()
                };
            payload.TryAdd("iss", $"{request.Scheme}://{request.Host}");
            payload.TryAdd("iat", now);
            payload.TryAdd("exp", now + 3600);
            var header = new JwtHeader(new SigningCredentials(SigningKey, SecurityAlgorithms.RsaSha256));
            return Results.Json(new { token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(header, payload)) });
        });
    }
}
