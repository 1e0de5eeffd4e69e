namespace TorroZo.Common.Platform.Security;

/// <summary>The tokens a sign-in gives: a signed access token and the refresh token stored with the credentials.</summary>
public class AuthTokenResponse
{
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public string TokenType { get; set; } = "Bearer";

    /// <summary>Seconds the access token lasts.</summary>
    public int ExpiresIn { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
