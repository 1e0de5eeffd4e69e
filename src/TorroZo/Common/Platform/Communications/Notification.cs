namespace TorroZo.Common.Platform.Communications;

/// <summary>The feed a notification belongs to.</summary>
public enum NotificationChannel
{
    General,
    Orders,
    Payments,
    Marketing,
    System
}

/// <summary>How urgent a notification is.</summary>
public enum NotificationPriority
{
    Low,
    Normal,
    High,
    Urgent
}

/// <summary>The apps a notification is shown in.</summary>
public enum NotificationPlatform
{
    Web,
    Mobile,
    Both
}

/// <summary>What the client opens when the notification is clicked.</summary>
public class NotificationAction
{
    public string? Label { get; set; }

    public string? Url { get; set; }
}

/// <summary>
/// An in-app notification of a user; one with the empty user id is for every user of its merchant.
/// </summary>
public class Notification : BaseEntity
{
    public DbObjectId UserId { get; set; }
    public DbObjectId? MerchantId { get; set; }
    public NotificationChannel Channel { get; set; }
    public NotificationPriority Priority { get; set; }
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
    public bool Read { get; set; }
    public DateTime? ReadAt { get; set; }
    public bool Clicked { get; set; }
    public DateTime? ClickedAt { get; set; }
}

/// <summary>Notifications.</summary>
public class NotificationCollection : List<Notification>
{
}
