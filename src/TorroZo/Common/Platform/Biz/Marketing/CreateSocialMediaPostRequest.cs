/*
 * Holds a new post's content, optional media URLs and a list of SocialMediaPlatform targets that
 * starts empty. Scheduling, campaign link and recurrence are optional, and RequiresApproval
 * defaults to false.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A new social media post.</summary>
public class CreateSocialMediaPostRequest
{
    public string Content { get; set; } = string.Empty;
    public List<string>? MediaUrls { get; set; }
    public List<SocialMediaPlatform> Platforms { get; set; } = [];
    public DateTime? ScheduledPublishUtc { get; set; }
    public DbObjectId? CampaignId { get; set; }
    public bool RequiresApproval { get; set; }
    public bool IsRecurring { get; set; }
    public string? RecurrencePattern { get; set; }
    public DateTime? RecurrenceEndUtc { get; set; }
}
