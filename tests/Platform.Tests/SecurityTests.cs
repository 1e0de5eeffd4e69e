/*
 * Tests three security pieces against the platform test host. The API key gate is checked by
 * sending requests with and without keys and origins and reading either the attached client or the
 * JSON error. The login rate limiter is checked by recording failures per account and per remote
 * address, including an unreachable Redis. The storefront token validator is checked with tokens
 * signed by the stub hosts' origin endpoint.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Biz.Slm;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform;
using TorroZo.Data.Platform.Biz.Slm;
using TorroZo.Services.Platform.Security;
using TorroZo.Services.Platform.Security.RateLimiting;

namespace Platform.Tests;

public class ApiKeyGateTests
{
    [Theory]
    [InlineData("/orders", null, null, 401, "API key is required but not provided")]
    [InlineData("/orders", "unknown-key", null, 401, "Invalid or unrecognized API key")]
    [InlineData("/orders", "inactive-key", null, 403, "App client is inactive")]
    [InlineData("/orders", "shop-key", "https://evil.example", 403, "Origin validation failed: origin 'https://evil.example' is not allowed for this client")]
    [InlineData("/orders", "shop-key", "https://shop.example", 200, "Shop")]
    [InlineData("/orders", "shop-key", null, 200, "Shop")]
    [InlineData("/health/ready", null, null, 200, "(no client)")]
    public async Task Requests_are_gated_by_the_stored_app_clients(string path, string? key, string? origin, int status, string body)
    {
        // The terminal handler echoes the name of the AppClient the gate stored in
        // HttpContext.Items, or "(no client)", so a 200 body shows which client, if any, was
        // attached.
        var (app, client) = await PlatformTestHost.StartWebAsync(web => web.Run(context =>
            context.Response.WriteAsync((context.Items["AppClient"] as AppClient)?.Name ?? "(no client)")));
        await using var _ = app;
        var clients = app.Services.GetRequiredService<PlatformDb>().GetCollection<AppClient>();
        // Only this origin is allowed; the case without an Origin header still passes with this
        // key.
        await clients.InsertOneAsync(new AppClient { Name = "Shop", ApiKey = "shop-key", AllowedOrigins = ["https://shop.example"] });
        // A known key whose client is inactive gives 403 instead of 401.
        await clients.InsertOneAsync(new AppClient { Name = "Old", ApiKey = "inactive-key", IsActive = false });

        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (key != null) request.Headers.Add("X-API-Key", key);
        if (origin != null) request.Headers.Add("Origin", origin);
        var response = await client.SendAsync(request);

        Assert.Equal(status, (int)response.StatusCode);
        var text = await response.Content.ReadAsStringAsync();
        if (status == 200)
            Assert.Equal(body, text);
        else
        {
            // Every refusal is JSON with a fixed error code, a message and the status code
            // repeated in the body.
            var error = JsonDocument.Parse(text).RootElement;
            Assert.Equal(("api_key_validation_failed", body, status),
                (error.GetProperty("error").GetString(), error.GetProperty("message").GetString(), error.GetProperty("statusCode").GetInt32()));
        }
    }
}

public class LoginRateLimitTests
{
    /// <summary>
    /// Builds a limiter whose Redis keys use a fresh random prefix, so counters from other tests or
    /// runs cannot leak in; the caller's overrides are added after the defaults.
    /// </summary>
    private static (AuthenticationRateLimiter Limiter, HttpContext Context) Limiter(params (string, string?)[] overrides)
    {
        var services = PlatformTestHost.Start([
            ("torrozo:authenticationRateLimit:accountPseudonymSecret", "test-secret"),
            ("torrozo:authenticationRateLimit:keyPrefix", "test:authlim:" + Guid.NewGuid().ToString("N")),
            ..overrides]);
        var context = new DefaultHttpContext();
        // A fixed remote address, so every failure in a test lands on the same IP counters.
        context.Connection.RemoteIpAddress = IPAddress.Parse("203.0.113.9");
        return (services.GetRequiredService<AuthenticationRateLimiter>(), context);
    }

    [Fact]
    public async Task Failures_for_one_account_are_counted_in_redis_until_the_account_is_denied()
    {
        var (limiter, context) = Limiter();
        // Four failures with mixed case still leave the account allowed.
        for (var i = 0; i < 4; i++)
            await limiter.RecordFailureAsync(context, "Ann@Example.com", "t1");
        Assert.True((await limiter.CheckAsync(context, "ann@example.com", "t1")).IsAllowed);

        // The fifth failure, in lower case with a trailing space, counts against the same account,
        // which shows the account name is normalised before counting.
        await limiter.RecordFailureAsync(context, "ann@example.com ", "t1");

        var denied = await limiter.CheckAsync(context, "ann@example.com", "t1");
        Assert.False(denied.IsAllowed);
        Assert.Equal("account", denied.DeniedDimension);
        // About fifteen minutes, allowing a few seconds for time spent in the test.
        Assert.InRange(denied.RetryAfterSeconds, 890, 900);
        // The same account under "t2" is counted separately and stays allowed.
        Assert.True((await limiter.CheckAsync(context, "ann@example.com", "t2")).IsAllowed);
    }

    [Fact]
    public async Task Failures_across_accounts_from_one_address_trip_the_burst_then_the_sustained_ip_limit()
    {
        // A one-second burst window, so the test can wait it out.
        var (limiter, context) = Limiter(("torrozo:authenticationRateLimit:ipBurstWindowSeconds", "1"));
        for (var i = 0; i < 10; i++)
            await limiter.RecordFailureAsync(context, $"user{i}", "t1");
        var burst = await limiter.CheckAsync(context, "someone-else", "t1");
        // Ten failures over ten different accounts trip the address burst limit, with a retry of
        // one second matching the window.
        Assert.Equal(("ip-burst", 1), (burst.DeniedDimension, burst.RetryAfterSeconds));

        // Waiting past the burst window clears "ip-burst", so the next denial must come from the
        // sustained limit.
        await Task.Delay(1100);
        // Thirty failures in all from the address trip the longer-term "ip" dimension.
        for (var i = 10; i < 30; i++)
            await limiter.RecordFailureAsync(context, $"user{i}", "t1");
        var sustained = await limiter.CheckAsync(context, "someone-else", "t1");
        Assert.Equal("ip", sustained.DeniedDimension);
    }

    [Theory]
    [InlineData("true", false)]
    [InlineData("false", true)]
    public async Task With_redis_unreachable_the_check_follows_the_fail_mode(string failClosed, bool allowed)
    {
        // Port 1 on loopback has nothing listening, and the short connect timeout keeps the test
        // fast.
        var (limiter, context) = Limiter(("torrozo:data:redis:platform", "127.0.0.1:1,connectTimeout=500"),
            ("torrozo:authenticationRateLimit:failClosed", failClosed));

        var decision = await limiter.CheckAsync(context, "ann", "t1");

        // Fail-closed denies and fail-open allows; both flag the store as unavailable only when
        // denying.
        Assert.Equal((allowed, !allowed), (decision.IsAllowed, decision.StoreUnavailable));
    }
}

public class StorefrontTokenTests
{
    /// <summary>
    /// Asks the stub hosts' origin endpoint to sign the given claims and returns the "token" field
    /// of its JSON reply.
    /// </summary>
    private static async Task<string> SignAsync(object claims)
    {
        using var http = new HttpClient();
        var answer = await http.PostAsJsonAsync(StubHostsServer.Url + "/origin/tokens", claims);
        return (await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    [Fact]
    public async Task A_token_signed_by_origin_for_the_tenant_is_valid_with_its_principal()
    {
        var validator = PlatformTestHost.Start().GetRequiredService<IStorefrontTokenValidator>();

        // Audience and tenant_id both match the tenant being validated.
        var result = await validator.ValidateAsync(await SignAsync(new { sub = "p-1", aud = "shop-a", tenant_id = "shop-a" }), "shop-a");

        Assert.True(result.IsValid, result.ErrorMessage);
        Assert.Equal("p-1", result.Principal!.FindFirst("sub")!.Value);
    }

    [Fact]
    public async Task Wrong_tenants_expired_revoked_and_forged_tokens_are_refused_with_their_codes()
    {
        var services = PlatformTestHost.Start();
        var validator = services.GetRequiredService<IStorefrontTokenValidator>();
        // Revokes "p-gone", so a token for that subject is refused even when correctly signed.
        await services.GetRequiredService<SlmOriginRevocationRepository>().CreateAsync(new SlmOriginRevocation { OriginPrincipalId = "p-gone" });
        var good = await SignAsync(new { sub = "p-1", aud = "shop-a", tenant_id = "shop-a" });
        // Five minutes in the past, so the token is already expired when it is checked.
        var expiredAt = DateTimeOffset.UtcNow.AddMinutes(-5).ToUnixTimeSeconds();

        // Each token is checked against tenant "shop-b". The last one keeps the good token but
        // swaps its final four characters for others that always differ, so the signature no
        // longer matches.
        var cases = new (string Token, string Code)[]
        {
            (good, "INVALID_AUDIENCE"),
            (await SignAsync(new { sub = "p-1", aud = "shop-b", tenant_id = "shop-a" }), "TENANT_MISMATCH"),
            (await SignAsync(new { sub = "p-1", aud = "shop-b", tenant_id = "shop-b", exp = expiredAt }), "TOKEN_EXPIRED"),
            (await SignAsync(new { sub = "p-gone", aud = "shop-b", tenant_id = "shop-b" }), "REVOKED_PRINCIPAL"),
            (await SignAsync(new { sub = "p-1", aud = "shop-b", tenant_id = "shop-b", iss = "https://elsewhere" }), "INVALID_ISSUER"),
            (good[..^4] + (good.EndsWith("AAAA") ? "BBBB" : "AAAA"), "TOKEN_INVALID"),
        };
        foreach (var (token, code) in cases)
            Assert.Equal(code, (await validator.ValidateAsync(token, "shop-b")).ErrorCode);
    }
}
