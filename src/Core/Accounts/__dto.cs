/*
 * Plain data carriers for merchant registration, social sign-in, account linking and OAuth
 * provider exchanges, with no behaviour of their own. Strings initialised to string.Empty are
 * non-null on a new instance, while the other strings and object references start as null, so
 * readers must handle both.
 */
using TorroZo.Common.Platform.Core.Accounts;

namespace TorroZo.Services.Platform.Core.Accounts;

/// <summary>
/// Registration input for a merchant; country, currency and language are referenced by DbObjectId
/// values rather than by name or code.
/// </summary>
public class CompleteMerchantRegistrationDto
{
    public string MerchantName { get; set; } = string.Empty;
    public MerchantType BusinessType { get; set; }
    public DbObjectId CountryId { get; set; }
    public string PhoneNumber { get; set; }
    public DbObjectId CurrencyId { get; set; }
    public DbObjectId LanguageId { get; set; }
    public string Email { get; set; }
    public string Timezone { get; set; } = string.Empty;
    public bool TermsAccepted { get; set; }
}

/// <summary>
/// Outcome of a social sign-in; besides tokens it carries a redirect target and two flags that mark
/// a further registration or linking step.
/// </summary>
public class SocialAuthResult
{
    public string RedirectUrl { get; set; } = string.Empty;
    public string Token { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public bool RequiresRegistration { get; set; }
    public bool RequiresLinking { get; set; }
}

public class MerchantRegistrationResult
{
    public bool Success { get; set; }
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; }
    public Merchant Merchant { get; set; }
    public Contact Contact { get; set; }
}

/// <summary>
/// Unlike SocialUserProfile, the linked provider is reported as text rather than as the
/// SocialProvider enum.
/// </summary>
public class AccountLinkingResult
{
    public bool Success { get; set; }
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; }
    public string LinkedProvider { get; set; } = string.Empty;
}

public class OAuthTokenResponse
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; }
    /// <summary>
    /// Nullable, so a response without a lifetime stays null instead of reading as 0.
    /// </summary>
    public int? ExpiresIn { get; set; }
    public string TokenType { get; set; }
    public string Scope { get; set; }
    public string IdToken { get; set; }
}

public class SocialUserProfile
{
    public string ProviderUserId { get; set; } = string.Empty;
    public string ProviderUsername { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public SocialProvider Provider { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string DisplayName { get; set; }
    public string ProfilePictureUrl { get; set; }
}

public class OAuthProviderConfig
{
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string AuthorizationEndpoint { get; set; } = string.Empty;
    public string TokenEndpoint { get; set; } = string.Empty;
    public string UserInfoEndpoint { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty array rather than null, so scopes can be enumerated without a null check.
    /// </summary>
    public string[] Scopes { get; set; } = [];
}
