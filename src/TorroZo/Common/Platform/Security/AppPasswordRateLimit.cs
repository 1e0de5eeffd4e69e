namespace TorroZo.Common.Platform.Security;

/// <summary>The rate limit shown with an app password (<c>AppPasswordInfo.RateLimit</c>); nothing sets it yet.</summary>
public class AppPasswordRateLimit
{
}
