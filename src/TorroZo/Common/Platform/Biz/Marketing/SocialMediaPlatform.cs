namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A social network a post goes to or an account lives on.</summary>
public enum SocialMediaPlatform
{
    Facebook,
    Instagram,
    LinkedIn,
    X
}
