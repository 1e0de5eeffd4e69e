/*
 * Describes notifications at three points. The request that creates one carries Notification's
 * audience, content, link, targeting and campaign fields but none of its read or click state. The
 * form pushed to a client gives its id, channel and priority as text. A campaign's totals come
 * with its read and click rates.
 */
namespace TorroZo.Common.Platform.Communications;

/// <summary>What a new notification says, to whom, and what it links to.</summary>
public class CreateNotificationRequest
{
    public DbObjectId UserId { get; set; }
    public DbObjectId? MerchantId { get; set; }
    /// <summary>
    /// Left unset, Channel is General, the first NotificationChannel member.
    /// </summary>
    public NotificationChannel Channel { get; set; }
    /// <summary>
    /// Set to Normal because the enum default would be Low, its first member.
    /// </summary>
    public NotificationPriority Priority { get; set; } = NotificationPriority.Normal;
    public string Title { get; set; } = string.Empty;
    public string? Subtitle { get; set; }
    public string? Body { get; set; }
    public string? AvatarImage { get; set; }
    public string? AvatarIcon { get; set; }
    public string? AvatarText { get; set; }
    public string? AvatarColor { get; set; }
    public NotificationAction? Action { get; set; }
    public Dictionary<string, string>? Data { get; set; }
    public List<NotificationPlatform>? TargetPlatforms { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public List<DbObjectId>? SegmentIds { get; set; }
    public List<string>? Tags { get; set; }
    public DbObjectId? RelatedEntityId { get; set; }
    public string? RelatedEntityType { get; set; }
    public DbObjectId? CampaignId { get; set; }
    public string? AbTestVariant { get; set; }
}

/// <summary>A notification as pushed to a connected client, with its age in words.</summary>
public class ExtendedNotification
{
    /// <summary>
    /// Id, Channel and Priority are strings here, not the DbObjectId and enums of Notification, so
    /// a client receives text rather than those types.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Channel { get; set; } = string.Empty;
    public string Priority { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Subtitle { get; set; }
    public string Time { get; set; } = string.Empty;
    public bool Read { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? AvatarImage { get; set; }
    public string? AvatarIcon { get; set; }
    public string? AvatarText { get; set; }
    public string? AvatarColor { get; set; }
    public NotificationAction? Action { get; set; }
    public Dictionary<string, string>? Data { get; set; }
}

/// <summary>How a campaign's notifications did: sent, read and clicked, and the rates (0 to 1).</summary>
public class CampaignNotificationAnalytics
{
    public DbObjectId CampaignId { get; set; }
    public int TotalSent { get; set; }
    public int TotalRead { get; set; }
    public int TotalClicked { get; set; }
    /// <summary>
    /// Stored as given, not worked out from the counts above; changing a count leaves both rates as
    /// they were.
    /// </summary>
    public decimal ReadRate { get; set; }
    public decimal ClickRate { get; set; }
}
