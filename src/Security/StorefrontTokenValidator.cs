/*
 * Checks a storefront or runtime JWT for one merchant tenant and turns every expected failure into
 * a result with a fixed error code instead of an exception. ValidateAsync rejects blank input
 * first, then gets signing keys from ResolveValidationParametersAsync. Those keys come either from
 * an injected delegate or from the origin's key document, fetched over HTTP and held in the memory
 * cache for five minutes. The token handler then checks signature, issuer, audience and lifetime,
 * after which the tenant claim, the subject and the revocation repository are checked in that
 * order. A missing-signing-key failure evicts the cached keys so the next call fetches them again.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;

using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;

using TorroZo.Biz.Slm;
using TorroZo.Common.Hosting.AspNetCore.Security;
using TorroZo.Common.Platform.Tenancy;
using TorroZo.Data.Platform.Biz.Slm;

namespace TorroZo.Services.Platform.Security;

/// <summary>
/// Validates storefront/runtime JWTs signed by Origin (doc 7.11). Validation is:
/// <list type="number">
///   <item><description>Origin JWKS signature (<see cref="OriginAuthConfig.JwksUrl"/>,
///   fetched and cached via <see cref="IMemoryCache"/>, invalidated on key-not-found so the
///   next call re-fetches after a key rotation).</description></item>
///   <item><description>issuer = <see cref="OriginAuthConfig.JwtIssuer"/>,
///   audience = requested merchant tenant, `tenant_id` claim = same, `exp` enforced
///   (doc 7.11 "Required token semantics", doc 14d §"Browser token scope").</description></item>
///   <item><description>Durable principal-revocation gate
///   (<see cref="ISlmOriginRevocationRepository.IsRevokedAsync"/>): a valid-signature token
///   whose subject is recorded as revoked is REJECTED with code `REVOKED_PRINCIPAL`.</description></item>
/// </list>
/// </summary>
public class StorefrontTokenValidator : IStorefrontTokenValidator, IScopedService
{
    /// <summary>Named HttpClient used to fetch Origin's JWKS document (`OriginAuth` registration).</summary>
    public const string HttpClientName = "OriginAuth";

    // Shared handler; the lifetime check is delegated to ValidateToken (`exp` plus clock skew).
    // Claims keep their JWT names, so `sub` is read as `sub` below.
    private static readonly JwtSecurityTokenHandler TokenHandler = new() { MapInboundClaims = false };

    // Accepted signing algorithms come from the shared Origin auth defaults.
    private static readonly string[] ValidAlgorithms = OriginAuthJwtDefaults.ValidAlgorithms;
    /// <summary>
    /// Absolute TTL: cached keys are fetched again at most five minutes after loading, even if
    /// validation keeps succeeding; a key-not-found failure evicts them sooner.
    /// </summary>
    private static readonly TimeSpan JwksCacheTtl = TimeSpan.FromMinutes(5);
    /// <summary>
    /// One fixed key, so all validators sharing the same IMemoryCache share one key set.
    /// </summary>
    private const string JwksCacheKey = "nexus:originAuth:jwks";

    private readonly ISlmOriginRevocationRepository _revocationRepository;
    private readonly IOriginAuthConfigProvider _configProvider;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IMemoryCache _cache;
    /// <summary>
    /// Set only by the second constructor; when present it replaces the JWKS fetch and the cache
    /// entirely.
    /// </summary>
    private readonly Func<Task<TokenValidationParameters?>>? _validationParametersOverride;
    private readonly ILogger<StorefrontTokenValidator> _logger;

    public StorefrontTokenValidator(
        ISlmOriginRevocationRepository revocationRepository,
        IOriginAuthConfigProvider configProvider,
        IHttpClientFactory httpClientFactory,
        IMemoryCache cache,
        ILogger<StorefrontTokenValidator> logger)
    {
        _revocationRepository = revocationRepository;
        _configProvider = configProvider;
        _httpClientFactory = httpClientFactory;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// Test seam: supplies signing material directly, bypassing JWKS fetch.
    /// </summary>
    public StorefrontTokenValidator(
        ISlmOriginRevocationRepository revocationRepository,
        IOriginAuthConfigProvider configProvider,
        IHttpClientFactory httpClientFactory,
        IMemoryCache cache,
        Func<Task<TokenValidationParameters?>> validationParametersOverride,
        ILogger<StorefrontTokenValidator> logger)
        : this(revocationRepository, configProvider, httpClientFactory, cache, logger)
    {
        _validationParametersOverride = validationParametersOverride;
    }

    public async Task<StorefrontTokenValidationResult> ValidateAsync(
        string token, string expectedMerchantTenantId)
    {
        // Input checks run before any key lookup, so a blank token or tenant never triggers an
        // HTTP fetch.
        if (string.IsNullOrWhiteSpace(token))
        {
            return StorefrontTokenValidationResult.Failure("INVALID_TOKEN", "Token is required.");
        }

        if (!TenantScopeValue.IsPresent(expectedMerchantTenantId))
        {
            return StorefrontTokenValidationResult.Failure(
                "INVALID_AUDIENCE",
                "Expected audience (merchant tenant) is required.");
        }

        var config = _configProvider.OriginAuth;
        var validationParameters = await ResolveValidationParametersAsync(config);
        // Null means either no JWKS URL and no override, or a failed fetch or parse; the failure
        // is logged and reported under this same code.
        if (validationParameters is null)
        {
            return StorefrontTokenValidationResult.Failure(
                "TOKEN_VALIDATION_UNCONFIGURED",
                "Origin JWKS is not configured and no signing parameters were injected.");
        }

        // In the JWKS path these setters act on a new parameters object built for each call, so
        // one merchant's audience never carries over to another call.
        validationParameters.ValidIssuer = config.JwtIssuer;
        validationParameters.ValidAudience = expectedMerchantTenantId;
        validationParameters.ValidAlgorithms = ValidAlgorithms;
        validationParameters.ValidateIssuerSigningKey = true;
        validationParameters.ValidateLifetime = true;
        // With this skew, a token whose exp passed 40 seconds ago is still accepted; at 61 seconds
        // it fails as TOKEN_EXPIRED.
        validationParameters.ClockSkew = TimeSpan.FromMinutes(1);

        try
        {
            // ValidateToken throws when any check fails. The catches below map its derived
            // exception types to codes and come before the base SecurityTokenException catch so
            // their specific codes are reached. Exceptions of other types, including any from the
            // revocation lookup, are not caught and reach the caller.
            var principal = TokenHandler.ValidateToken(
                token, validationParameters, out _);

            // Defence-in-depth: the audience/tenant must BOTH be the merchant isolation
            // boundary the caller asked about.
            var tenantClaim = principal.FindFirst("tenant_id")?.Value;
            // Ordinal compare: a missing claim (null) or one that differs only in case, e.g.
            // shop-a against Shop-A, gives TENANT_MISMATCH even though the audience matched.
            if (!string.Equals(tenantClaim, expectedMerchantTenantId, StringComparison.Ordinal))
            {
                return StorefrontTokenValidationResult.Failure(
                    "TENANT_MISMATCH",
                    "Token tenant claim does not match the expected merchant tenant.");
            }

            // The subject is required only at this point, after the signature and tenant checks,
            // so the revocation lookup runs only for tokens that are otherwise valid.
            var originPrincipalId = principal.FindFirst("sub")?.Value;
            if (string.IsNullOrWhiteSpace(originPrincipalId))
            {
                return StorefrontTokenValidationResult.Failure(
                    "INVALID_TOKEN", "Token lacks a subject claim for revocation lookup.");
            }

            // Durable revocation gate keyed by the token subject.
            if (await _revocationRepository.IsRevokedAsync(originPrincipalId))
            {
                _logger.LogWarning(
                    "Storefront token rejected: principal {PrincipalId} is revoked", originPrincipalId);
                return StorefrontTokenValidationResult.Failure(
                    "REVOKED_PRINCIPAL",
                    $"Principal '{originPrincipalId}' is revoked; its tokens are invalid.");
            }

            return StorefrontTokenValidationResult.Success(principal);
        }
        catch (SecurityTokenExpiredException)
        {
            return StorefrontTokenValidationResult.Failure("TOKEN_EXPIRED", "Token has expired.");
        }
        catch (SecurityTokenInvalidAudienceException)
        {
            return StorefrontTokenValidationResult.Failure(
                "INVALID_AUDIENCE",
                $"Token audience does not match the expected merchant tenant '{expectedMerchantTenantId}'.");
        }
        catch (SecurityTokenInvalidIssuerException)
        {
            return StorefrontTokenValidationResult.Failure("INVALID_ISSUER", "Token issuer is not trusted.");
        }
        catch (SecurityTokenSignatureKeyNotFoundException)
        {
            // Key rotation: invalidate the cached JWKS once and let the next call re-fetch.
            InvalidateJwksCache();
            // The current token still fails; only a later call benefits from the freshly fetched
            // key set.
            return StorefrontTokenValidationResult.Failure(
                "SIGNATURE_KEY_NOT_FOUND", "Unable to find the signing key for token validation.");
        }
        catch (SecurityTokenException ex)
        {
            _logger.LogWarning(ex, "Storefront token validation failed");
            // Any other token failure, such as a malformed token or a bad signature, lands here
            // with the handler's message as the detail.
            return StorefrontTokenValidationResult.Failure("TOKEN_INVALID", ex.Message);
        }
    }

    private async Task<TokenValidationParameters?> ResolveValidationParametersAsync(OriginAuthConfig config)
    {
        // The override's result is returned as is, without caching, and may itself be null.
        if (_validationParametersOverride is not null)
        {
            return await _validationParametersOverride();
        }

        if (string.IsNullOrWhiteSpace(config.JwksUrl))
        {
            return null;
        }

        try
        {
            // On a cache miss the document is fetched with the named client, parsed and cached; on
            // a hit no HTTP call is made.
            if (!_cache.TryGetValue(JwksCacheKey, out IEnumerable<SecurityKey>? cachedKeys))
            {
                var client = _httpClientFactory.CreateClient(HttpClientName);
                // GetStringAsync throws on a non-success status, which the catch below turns into
                // a null result rather than an exception.
                var jwksDocument = await client.GetStringAsync(config.JwksUrl);

                cachedKeys = OriginAuthJwks.Parse(jwksDocument);
                _cache.Set(
                    JwksCacheKey,
                    cachedKeys,
                    new MemoryCacheEntryOptions
                    {
                        AbsoluteExpirationRelativeToNow = JwksCacheTtl
                    });
            }

            return new TokenValidationParameters
            {
                IssuerSigningKeys = cachedKeys
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch JWKS from {Url}", config.JwksUrl);
            return null;
        }
    }

    private void InvalidateJwksCache()
    {
        // Removing a key that is not there does nothing, so repeated key-not-found failures just
        // evict again.
        _cache.Remove(JwksCacheKey);
        _logger.LogWarning(
            "JWKS cache invalidated due to key-not-found; next validation will re-fetch from Origin.");
    }
}
