namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A social network account to link, with its access token.</summary>
public class ConnectSocialAccountRequest
{
    public SocialMediaPlatform Platform { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public string AccountHandle { get; set; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
}
