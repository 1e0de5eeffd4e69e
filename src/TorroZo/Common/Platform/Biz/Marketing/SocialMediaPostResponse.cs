/*
 * Returns a post with its content, networks, status, schedule, ids on each network, metrics,
 * approval state and recurrence. Of the approval fields it carries the approver and the rejection
 * reason, but not who rejected the post or when.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A social media post as returned to callers.</summary>
public class SocialMediaPostResponse
{
    public string Id { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public List<string> MediaUrls { get; set; } = [];
    public List<SocialMediaPlatform> Platforms { get; set; } = [];
    public PostStatus Status { get; set; }
    public DateTime? ScheduledPublishUtc { get; set; }
    public DateTime? PublishedOnUtc { get; set; }
    /// <summary>
    /// Keyed by a string for each network, not by SocialMediaPlatform.
    /// </summary>
    public Dictionary<string, string> PlatformPostIds { get; set; } = [];
    public Dictionary<string, long> Metrics { get; set; } = [];
    public bool RequiresApproval { get; set; }
    public ApprovalStatus ApprovalStatus { get; set; }
    public string? ApprovedByUserId { get; set; }
    public DateTime? ApprovedOnUtc { get; set; }
    public string? RejectionReason { get; set; }
    public bool IsRecurring { get; set; }
    public string? RecurrencePattern { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
