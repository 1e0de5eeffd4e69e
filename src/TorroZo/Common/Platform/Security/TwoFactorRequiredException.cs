namespace TorroZo.Common.Platform.Security;

/// <summary>A password sign-in that succeeded but needs the second factor; its Data names the contact.</summary>
public class TwoFactorRequiredException(string message) : Exception(message)
{
}
