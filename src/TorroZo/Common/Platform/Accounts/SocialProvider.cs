namespace TorroZo.Common.Platform.Accounts;

/// <summary>The outside sign-in providers a social profile comes from.</summary>
public enum SocialProvider
{
    Google,
    Microsoft,
    Apple,
    Facebook
}
