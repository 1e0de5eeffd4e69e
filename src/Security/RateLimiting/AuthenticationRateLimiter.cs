/*
 * Gates sign-in requests against shared failure counters and records new failures into them.
 * CheckAsync reads three counters in a fixed order: the account counter (keyed by an HMAC of
 * tenant and identifier), the sustained per-address counter, and then the optional burst
 * per-address counter. It denies on the first counter that has reached its cap, and the retry time
 * is that key's remaining TTL. CheckAsync never increments anything, so counts grow only through
 * RecordFailureAsync, which uses the same key builders and the same resolved client address. Store
 * errors during a check follow FailClosed, while errors during recording are only logged.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.Security.RateLimiting;

/// <summary>
/// Enforces two-dimension pre-authentication rate limits on credential endpoints:
///
/// 1. Canonical account + tenant bucket — throttles targeted guessing of a specific account
/// 2. Resolved source-IP bucket — throttles broad password-spraying against many accounts
///
/// Two operations:
/// - <see cref="CheckAsync"/>         — gates the request; must run before any credential work
/// - <see cref="RecordFailureAsync"/> — increments both counters after an immediate credential failure
///                                     (locked, not-provisioned, admin-required, and missing-membership
///                                      branches are explicitly excluded)
/// </summary>
public sealed class AuthenticationRateLimiter
{
    private readonly AuthenticationRateLimitOptions  _options;
    private readonly IRateLimitCounterStore           _store;
    private readonly ClientIpResolver                 _ipResolver;
    /// <summary>
    /// UTF-8 bytes of the pseudonym secret; this is empty only when limiting is disabled, because
    /// the constructor throws when limiting is enabled without a secret.
    /// </summary>
    private readonly byte[]                           _hmacKey;
    private readonly ILogger<AuthenticationRateLimiter> _logger;

    /// <summary>Creates a new limiter bound to the supplied options and state store.</summary>
    public AuthenticationRateLimiter(
        AuthenticationRateLimitOptions    options,
        IRateLimitCounterStore            store,
        ClientIpResolver                  ipResolver,
        ILogger<AuthenticationRateLimiter> logger)
    {
        _options    = options    ?? throw new ArgumentNullException(nameof(options));
        _store      = store      ?? throw new ArgumentNullException(nameof(store));
        _ipResolver = ipResolver ?? throw new ArgumentNullException(nameof(ipResolver));
        _logger     = logger     ?? throw new ArgumentNullException(nameof(logger));

        // The secret is required only when Enabled is true, because both public methods return
        // before building any key when limiting is disabled.
        if (_options.Enabled && string.IsNullOrEmpty(_options.AccountPseudonymSecret))
        {
            throw new InvalidOperationException(
                "Authentication rate limiter is enabled but AccountPseudonymSecret is not configured. " +
                "Set torrozo:authenticationRateLimit:accountPseudonymSecret or " +
                "TORROZO_AUTH_ACCOUNT_PSEUDONYM_SECRET.");
        }

        _hmacKey = string.IsNullOrEmpty(_options.AccountPseudonymSecret)
            ? Array.Empty<byte>()
            : Encoding.UTF8.GetBytes(_options.AccountPseudonymSecret);
    }

    /// <summary>
    /// Checks whether this request is within both the account-bucket and source-IP-bucket limits.
    /// Must be called <b>before</b> any credential work to avoid timing side-channels.
    /// </summary>
    public async Task<AuthenticationRateLimitDecision> CheckAsync(
        HttpContext context,
        string      canonicalAccountIdentifier,
        string      tenantId)
    {
        // Returns before the resolver or store is touched, so a disabled limiter never needs Redis
        // to answer.
        if (!_options.Enabled)
            return AuthenticationRateLimitDecision.Allow();

        try
        {
            // Key building runs inside the try, so any exception here, including one from a null
            // identifier or tenant, goes through HandleStoreFailure just like a store error.
            var accountKey = BuildAccountKey(canonicalAccountIdentifier, tenantId);
            // When the resolver returns null (no context or no remote address), all such requests
            // share the single "unknown" address bucket.
            var clientIp = (_ipResolver.Resolve(context)?.ToString()) ?? "unknown";

            // ── Account-bucket check ───────────────────────────────────────
            var accountCount = await _store.GetAsync(accountKey);
            // The comparison is >=, so with AccountMaxAttempts 5 the first five recorded failures
            // still pass and the sixth request is denied.
            if (accountCount >= _options.AccountMaxAttempts)
            {
                // If the key has no TTL this is 0, and Deny clamps it to 1, so Retry-After is
                // never below one second.
                var ttl = await _store.GetTtlSecondsAsync(accountKey);
                return AuthenticationRateLimitDecision.Deny("account", ttl);
            }

            // ── Source-IP bucket check (sustained) ─────────────────────────
            var ipCount = await _store.GetAsync(BuildIpKey(clientIp));
            // The address counter covers failures against every account from this address; it is
            // read only after the account check passes, so a request over both limits is reported
            // as "account".
            if (ipCount >= _options.IpMaxAttempts)
            {
                var ttl = await _store.GetTtlSecondsAsync(BuildIpKey(clientIp));
                return AuthenticationRateLimitDecision.Deny("ip", ttl);
            }

            // ── Source-IP bucket check (fast burst) ─────────────────────────
            if (_options.IpBurstEnabled)
            {
                // Read only when the burst tier is enabled; the defaults of 10 in 60 seconds cap
                // fast bursts inside the sustained 30 in 900 seconds.
                var burstCount = await _store.GetAsync(BuildIpBurstKey(clientIp));
                if (burstCount >= _options.IpBurstMaxAttempts)
                {
                    var ttl = await _store.GetTtlSecondsAsync(BuildIpBurstKey(clientIp));
                    return AuthenticationRateLimitDecision.Deny("ip-burst", ttl);
                }
            }

            return AuthenticationRateLimitDecision.Allow();
        }
        catch (Exception ex)
        {
            // Catches failures from key building, address resolution and every store read.
            return HandleStoreFailure(ex);
        }
    }

    /// <summary>
    /// Records one failed credential attempt against both the account and source-IP buckets.
    /// Call ONLY for immediate credential failures — never for locked, not-provisioned,
    /// admin-required, or missing-membership branches.
    /// </summary>
    public async Task RecordFailureAsync(
        HttpContext context,
        string      canonicalAccountIdentifier,
        string      tenantId)
    {
        // A disabled limiter records nothing.
        if (!_options.Enabled) return;

        try
        {
            var accountKey = BuildAccountKey(canonicalAccountIdentifier, tenantId);
            var clientIp = (_ipResolver.Resolve(context)?.ToString()) ?? "unknown";

            // Sequential increments.
            await _store.IncrementAsync(accountKey, _options.AccountWindow);
            // Each increment is a separate store call, so if one throws, the later ones are
            // skipped while the earlier ones stay counted, for example account incremented but
            // address not.
            await _store.IncrementAsync(BuildIpKey(clientIp),    _options.IpWindow);
            // The burst counter is incremented under the same condition that CheckAsync uses to
            // read it.
            if (_options.IpBurstEnabled)
                await _store.IncrementAsync(BuildIpBurstKey(clientIp), _options.IpBurstWindow);
        }
        catch (Exception ex)
        {
            // Do not block the response on a failed counter increment; log for observability only.
            _logger.LogError(ex, "[AuthRateLimit] Failed to record credential-failure counters (dimension-agnostic)");
        }
    }

    // ── Private helpers ────────────────────────────────────────────────────

    private AuthenticationRateLimitDecision HandleStoreFailure(Exception ex)
    {
        _logger.LogError(ex, "[AuthRateLimit] State-store failure during authentication check");
        // A fail-closed denial carries no retry time (RetryAfterSeconds stays 0); fail-open lets
        // the request reach credential work uncounted.
        return _options.FailClosed
            ? AuthenticationRateLimitDecision.Unavailable()
            : AuthenticationRateLimitDecision.Allow();
    }

    /// <summary>
    /// Builds an HMAC-SHA256 pseudonymized rate-limit key for the account bucket.
    /// The key is derived entirely from the canonical input already present on the request.
    /// Raw identifiers never reach the distributed state store.
    /// </summary>
    private string BuildAccountKey(string canonicalAccountIdentifier, string tenantId)
    {
        // Only the identifier is lowercased; the tenant is trimmed but keeps its case. So "
        // Alice@X " and "alice@x" in tenant "t1" share a key, while "T1" and "t1" do not.
        var raw = $"{tenantId.Trim()}:{canonicalAccountIdentifier.Trim().ToLowerInvariant()}";
        // A new HMAC instance is created per call and disposed by using, so no hashing state is
        // shared between concurrent requests.
        using var hmac = new HMACSHA256(_hmacKey);
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(raw));
        // A 32-byte hash gives 64 uppercase hex characters after the prefix and the "acct"
        // segment.
        return $"{_options.KeyPrefix}:acct:{Convert.ToHexString(hash)}";
    }

    private string BuildIpKey(string ip)
        => $"{_options.KeyPrefix}:ip:{ip}";

    /// <summary>
    /// The separate "ipb" segment keeps the burst counter apart from the sustained counter for the
    /// same address.
    /// </summary>
    private string BuildIpBurstKey(string ip)
        => $"{_options.KeyPrefix}:ipb:{ip}";
}
