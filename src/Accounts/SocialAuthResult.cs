/*
 * Plain result and settings types for social sign-in, merchant registration, account linking and
 * OAuth exchanges; they hold data only, and some of their strings default to empty rather than
 * null.
 */
using TorroZo.Common.Platform.Accounts;

namespace TorroZo.Services.Platform.Accounts;

/// <summary>
/// Carries tokens plus RequiresRegistration and RequiresLinking flags for a social sign-in;
/// RedirectUrl defaults to empty rather than null.
/// </summary>
public class SocialAuthResult
{
    public string Token { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public bool RequiresRegistration { get; set; }
    public bool RequiresLinking { get; set; }
    public string RedirectUrl { get; set; } = string.Empty;
}

/// <summary>
/// Merchant and Contact are nullable, so a result with Success false can leave them unset.
/// </summary>
public class MerchantRegistrationResult
{
    public bool Success { get; set; }
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; }
    public Merchant? Merchant { get; set; }
    public Contact? Contact { get; set; }
}

public class AccountLinkingResult
{
    public bool Success { get; set; }
    public string AccessToken { get; set; } = string.Empty;
    public string LinkedProvider { get; set; } = string.Empty;
    public string RefreshToken { get; set; }
}

/// <summary>
/// ExpiresIn is nullable so a missing lifetime stays distinct from zero; only AccessToken defaults
/// to empty.
/// </summary>
public class OAuthTokenResponse
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; }
    public int? ExpiresIn { get; set; }
    public string TokenType { get; set; }
    public string Scope { get; set; }
    public string IdToken { get; set; }
}

/// <summary>
/// Provider, ProviderUserId, ProviderUsername and Email start non-null; the name and picture fields
/// stay null unless set.
/// </summary>
public class SocialUserProfile
{
    public SocialProvider Provider { get; set; }
    public string ProviderUserId { get; set; } = string.Empty;
    public string ProviderUsername { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string DisplayName { get; set; }
    public string ProfilePictureUrl { get; set; }
}

/// <summary>
/// Scopes defaults to an empty array, so it can be enumerated without a null check.
/// </summary>
public class OAuthProviderConfig
{
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string AuthorizationEndpoint { get; set; } = string.Empty;
    public string TokenEndpoint { get; set; } = string.Empty;
    public string UserInfoEndpoint { get; set; } = string.Empty;
    public string[] Scopes { get; set; } = Array.Empty<string>();
}
