namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A merchant's post to one or more social networks, with its schedule and approval.</summary>
public class SocialMediaPost : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId CreatedByUserId { get; set; }
    public string Content { get; set; } = string.Empty;
    public List<string> MediaUrls { get; set; } = [];
    public List<SocialMediaPlatform> Platforms { get; set; } = [];
    public DateTime? ScheduledPublishUtc { get; set; }
    public DbObjectId? CampaignId { get; set; }
    public bool RequiresApproval { get; set; }
    public bool IsRecurring { get; set; }
    public string? RecurrencePattern { get; set; }
    public DateTime? RecurrenceEndUtc { get; set; }
    public new PostStatus Status { get; set; }
    public ApprovalStatus ApprovalStatus { get; set; }
    public DateTime? PublishedOnUtc { get; set; }
    public DbObjectId? ApprovedByUserId { get; set; }
    public DateTime? ApprovedOnUtc { get; set; }
    public DbObjectId? RejectedByUserId { get; set; }
    public DateTime? RejectedOnUtc { get; set; }
    public string? RejectionReason { get; set; }

    /// <summary>The post's id on each network it was published to.</summary>
    public Dictionary<string, string> PlatformPostIds { get; set; } = [];

    /// <summary>The post's counts (likes, shares...) by name.</summary>
    public Dictionary<string, long> Metrics { get; set; } = [];
    public DateTime UpdatedOnUtc { get; set; }
}
