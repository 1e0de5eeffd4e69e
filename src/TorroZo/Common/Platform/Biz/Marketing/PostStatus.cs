namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Where a social media post stands; a rejected post is Failed.</summary>
public enum PostStatus
{
    Draft,
    Scheduled,
    PendingApproval,
    Published,
    Failed
}
