namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Whether a referred person has joined.</summary>
public enum ReferralStatus
{
    Pending,
    Joined
}
