namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Where a social media post stands in its approval.</summary>
public enum ApprovalStatus
{
    NotRequired,
    Pending,
    Approved,
    Rejected
}
