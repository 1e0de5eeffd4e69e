/*
 * Stores user and merchant notifications through NotificationRepository and, when a SignalR hub
 * context was injected, pushes live updates to connected clients. The create methods build a
 * Notification, persist it, then push the stored copy as an ExtendedNotification, a string-based
 * payload with lowercase channel and priority and a relative time label. Marking one notification
 * read and deleting one push only when the repository reports success, and each follows with a
 * fresh unread count. The hub context is optional: every path that pushes checks it for null, so
 * without it the service only reads and writes the store.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Communications;
using TorroZo.Data.Platform.Communications;

namespace TorroZo.Services.Platform.Communications;

public class NotificationService : IOEliteService
{
    private readonly ILogger<NotificationService> _logger;
    private readonly NotificationRepository _notificationRepository;
    /// <summary>
    /// May be null, since the constructor defaults it to null when no hub context is supplied; each
    /// SignalR call below runs only after a null check.
    /// </summary>
    private readonly IHubContext<NotificationHub> _hubContext;

    public NotificationService(
        ILogger<NotificationService> logger,
        NotificationRepository notificationRepository,
        IHubContext<NotificationHub>? hubContext = null)
    {
        _logger = logger;
        _notificationRepository = notificationRepository;
        _hubContext = hubContext;
    }

    #region Notification CRUD

    /// <summary>
    /// Creates a new notification for a user
    /// Notification will be pushed via SignalR if a hub context is available
    /// </summary>
    public async Task<Notification> CreateNotificationAsync(CreateNotificationRequest request)
    {
        // Fields are copied one to one from the request, except TargetPlatforms, which falls back
        // to a one-item list holding Both when the request leaves it null.
        var notification = new Notification
        {
            UserId = request.UserId,
            MerchantId = request.MerchantId,
            Channel = request.Channel,
            Priority = request.Priority,
            Title = request.Title,
            Subtitle = request.Subtitle,
            Body = request.Body,
            AvatarImage = request.AvatarImage,
            AvatarIcon = request.AvatarIcon,
            AvatarText = request.AvatarText,
            AvatarColor = request.AvatarColor,
            Action = request.Action,
            Data = request.Data,
            TargetPlatforms = request.TargetPlatforms ?? new List<NotificationPlatform> { NotificationPlatform.Both },
            ExpiresAt = request.ExpiresAt,
            SegmentIds = request.SegmentIds,
            Tags = request.Tags,
            RelatedEntityId = request.RelatedEntityId,
            RelatedEntityType = request.RelatedEntityType,
            CampaignId = request.CampaignId,
            AbTestVariant = request.AbTestVariant
        };

        // The push below sends the instance the repository returned rather than the local one, so
        // the payload carries whatever the repository produced on insert.
        var created = await _notificationRepository.CreateAsync(notification);

        // Push to SignalR if user is connected
        if (_hubContext != null)
        {
            // The push comes after the insert, so an exception from SignalR propagates only after
            // the notification is already stored, and the log line below is then skipped.
            await PushToUserAsync(request.UserId.ToString(), created);
        }

        _logger.LogInformation(
            "Created {Channel} notification for user {UserId}: {Title}",
            request.Channel, request.UserId, request.Title);

        return created;
    }

    /// <summary>
    /// Creates notifications for multiple users (bulk operation)
    /// </summary>
    public async Task<List<Notification>> CreateBulkNotificationsAsync(
        List<DbObjectId> userIds,
        CreateNotificationRequest template)
    {
        // One Notification is built per id in userIds, so a duplicated id gives that user two
        // notifications and an empty list builds none.
        var notifications = userIds.Select(userId => new Notification
        {
            UserId = userId,
            MerchantId = template.MerchantId,
            Channel = template.Channel,
            Priority = template.Priority,
            Title = template.Title,
            Subtitle = template.Subtitle,
            Body = template.Body,
            AvatarImage = template.AvatarImage,
            AvatarIcon = template.AvatarIcon,
            AvatarText = template.AvatarText,
            AvatarColor = template.AvatarColor,
            Action = template.Action,
            Data = template.Data,
            TargetPlatforms = template.TargetPlatforms ?? new List<NotificationPlatform> { NotificationPlatform.Both },
            ExpiresAt = template.ExpiresAt,
            SegmentIds = template.SegmentIds,
            Tags = template.Tags,
            CampaignId = template.CampaignId,
            AbTestVariant = template.AbTestVariant
        }).ToList();

        // All notifications go to the repository in one call. The pushes then follow one at a time
        // in the returned order, each awaited, so push time grows with the number of users.
        var created = await _notificationRepository.CreateManyAsync(notifications);

        // Push to SignalR for connected users
        if (_hubContext != null)
        {
            foreach (var notification in created)
            {
                await PushToUserAsync(notification.UserId.ToString(), notification);
            }
        }

        // The logged count is userIds.Count, the number requested, not the length of the list the
        // repository returned.
        _logger.LogInformation(
            "Created bulk {Channel} notifications for {Count} users (Campaign: {CampaignId})",
            template.Channel, userIds.Count, template.CampaignId);

        return created;
    }

    /// <summary>
    /// Creates a notification for a merchant group (broadcast to all users of a merchant)
    /// </summary>
    public async Task<Notification> CreateGroupNotificationAsync(
        DbObjectId merchantId,
        CreateNotificationRequest request)
    {
        // Only some request fields are copied: avatar image, text and colour, target platforms,
        // expiry, segments, tags and campaign data stay unset. request.UserId and
        // request.MerchantId are ignored in favour of the merchantId argument.
        var notification = new Notification
        {
            UserId = DbObjectId.Empty, // Special marker for group notification
            MerchantId = merchantId,
            Channel = request.Channel,
            Priority = request.Priority,
            Title = request.Title,
            Subtitle = request.Subtitle,
            Body = request.Body,
            AvatarIcon = request.AvatarIcon,
            Action = request.Action,
            Data = request.Data
        };

        var created = await _notificationRepository.CreateAsync(notification);

        // Push to merchant group via SignalR
        if (_hubContext != null)
        {
            // The group name is "merchant_" followed by the id's string form, so only connections
            // in a group with exactly that name receive it.
            await PushToGroupAsync($"merchant_{merchantId}", created);
        }

        return created;
    }

    /// <summary>
    /// Gets notifications for a user with pagination
    /// </summary>
    public async Task<(NotificationCollection Notifications, int TotalCount)> GetNotificationsAsync(
        DbObjectId userId,
        DbObjectId? merchantId = null,
        NotificationChannel? channel = null,
        bool? read = null,
        int limit = 50,
        int offset = 0)
    {
        // The null between read and limit fills a repository filter that this method does not
        // expose to callers.
        return await _notificationRepository.GetByUserIdAsync(
            userId, merchantId, channel, read, null, limit, offset);
    }

    /// <summary>
    /// Gets a single notification by ID
    /// </summary>
    public async Task<Notification?> GetNotificationByIdAsync(DbObjectId notificationId, DbObjectId userId)
    {
        return await _notificationRepository.GetByIdAsync(notificationId, userId);
    }

    /// <summary>
    /// Gets unread count for a user, optionally filtered by merchant
    /// </summary>
    public async Task<int> GetUnreadCountAsync(DbObjectId userId, DbObjectId? merchantId = null)
    {
        return await _notificationRepository.GetUnreadCountAsync(userId, merchantId);
    }

    /// <summary>
    /// Gets unread count grouped by channel
    /// </summary>
    public async Task<Dictionary<NotificationChannel, int>> GetUnreadCountByChannelAsync(
        DbObjectId userId,
        DbObjectId? merchantId = null)
    {
        return await _notificationRepository.GetUnreadCountByChannelAsync(userId, merchantId);
    }

    #endregion

    #region Mark Operations

    /// <summary>
    /// Marks a notification as read
    /// </summary>
    public async Task<bool> MarkAsReadAsync(DbObjectId notificationId, DbObjectId userId)
    {
        var marked = await _notificationRepository.MarkAsReadAsync(notificationId, userId);

        // A false result sends nothing. On success, each connection of the user receives two
        // messages: the id that was read, then an unread count recomputed with no merchant filter,
        // which needs a second repository query after the update.
        if (marked && _hubContext != null)
        {
            // Notify user via SignalR that notification was read
            await _hubContext.Clients.User(userId.ToString()).SendAsync("NotificationRead", notificationId.ToString());
            
            // Update unread count
            var unreadCount = await GetUnreadCountAsync(userId);
            await _hubContext.Clients.User(userId.ToString()).SendAsync("UnreadCountUpdated", unreadCount);
        }

        return marked;
    }

    /// <summary>
    /// Marks all notifications as read for a user
    /// </summary>
    public async Task<long> MarkAllAsReadAsync(DbObjectId userId, DbObjectId? merchantId = null)
    {
        var count = await _notificationRepository.MarkAllAsReadAsync(userId, merchantId);

        // Unlike single mark-read, this pushes the count whenever a hub exists, even when the
        // repository marked nothing.
        if (_hubContext != null)
        {
            // The count is re-read without a merchant filter, so clients receive the user's total
            // unread count across merchants even when only one merchant was marked.
            var unreadCount = await GetUnreadCountAsync(userId);
            await _hubContext.Clients.User(userId.ToString()).SendAsync("UnreadCountUpdated", unreadCount);
        }

        return count;
    }

    /// <summary>
    /// Marks a notification as clicked (for analytics)
    /// </summary>
    public async Task<bool> MarkAsClickedAsync(DbObjectId notificationId, DbObjectId userId)
    {
        // Clicks send no SignalR message; only the repository result is returned.
        return await _notificationRepository.MarkAsClickedAsync(notificationId, userId);
    }

    /// <summary>
    /// Deletes a notification
    /// </summary>
    public async Task<bool> DeleteNotificationAsync(DbObjectId notificationId, DbObjectId userId)
    {
        var deleted = await _notificationRepository.DeleteAsync(notificationId, userId);

        // Same order as mark-read: the deletion event first, then the recomputed total unread
        // count, and nothing when the repository reports no deletion.
        if (deleted && _hubContext != null)
        {
            await _hubContext.Clients.User(userId.ToString()).SendAsync("NotificationDeleted", notificationId.ToString());
            
            // Update unread count
            var unreadCount = await GetUnreadCountAsync(userId);
            await _hubContext.Clients.User(userId.ToString()).SendAsync("UnreadCountUpdated", unreadCount);
        }

        return deleted;
    }

    #endregion

    #region SignalR Push Operations

    /// <summary>
    /// Pushes a notification to a specific user via SignalR
    /// </summary>
    public async Task PushToUserAsync(string userId, Notification notification)
    {
        // Returning quietly without a hub lets callers invoke this unconditionally. The userId
        // string has to match the identifier SignalR uses for users; the create methods pass the
        // DbObjectId's string form.
        if (_hubContext == null)
        {
            return;
        }

        var extendedNotification = MapToExtendedNotification(notification);

        // SignalR delivers to every connection mapped to that user identifier; if none are
        // connected, the send completes without delivering anything.
        await _hubContext.Clients.User(userId).SendAsync("NewNotification", extendedNotification);

        _logger.LogInformation(
            "Pushed notification {NotificationId} to user {UserId} via SignalR",
            notification.Id, userId);
    }

    /// <summary>
    /// Pushes a notification to a merchant group via SignalR
    /// </summary>
    public async Task PushToGroupAsync(string groupName, Notification notification)
    {
        if (_hubContext == null)
        {
            return;
        }

        var extendedNotification = MapToExtendedNotification(notification);

        // Goes to every connection currently in the named group; an empty or unknown group
        // receives nothing.
        await _hubContext.Clients.Group(groupName).SendAsync("NewNotification", extendedNotification);

        _logger.LogInformation(
            "Pushed notification {NotificationId} to group {GroupName} via SignalR",
            notification.Id, groupName);
    }

    #endregion

    #region Analytics

    /// <summary>
    /// Gets campaign analytics
    /// </summary>
    public async Task<CampaignNotificationAnalytics> GetCampaignAnalyticsAsync(DbObjectId campaignId)
    {
        return await _notificationRepository.GetCampaignAnalyticsAsync(campaignId);
    }

    #endregion

    #region Private Helper Methods

    /// <summary>
    /// Builds the client payload: Id and enums become strings, with channel and priority
    /// lowercased, so a Priority of High is sent as "high". Time is computed when the push happens,
    /// so it reflects the notification's age at send time and is not refreshed afterwards.
    /// </summary>
    private ExtendedNotification MapToExtendedNotification(Notification notification)
    {
        return new ExtendedNotification
        {
            Id = notification.Id.ToString(),
            Channel = notification.Channel.ToString().ToLowerInvariant(),
            Priority = notification.Priority.ToString().ToLowerInvariant(),
            Title = notification.Title,
            Subtitle = notification.Subtitle,
            Time = GetRelativeTime(notification.CreatedAt),
            Read = notification.Read,
            CreatedAt = notification.CreatedAt,
            AvatarImage = notification.AvatarImage,
            AvatarIcon = notification.AvatarIcon,
            AvatarText = notification.AvatarText,
            AvatarColor = notification.AvatarColor,
            Action = notification.Action,
            Data = notification.Data
        };
    }

    /// <summary>
    /// Buckets the age of a timestamp compared with DateTime.UtcNow by truncating, so the input is
    /// expected in UTC. For example, 90 minutes gives TotalHours 1.5 and "1 hour ago", and 10 days
    /// gives 10 / 7 = 1.43 and "1 week ago". A future timestamp gives a negative span and "Just
    /// now".
    /// </summary>
    private string GetRelativeTime(DateTime dateTime)
    {
        var timeSpan = DateTime.UtcNow - dateTime;

        if (timeSpan.TotalMinutes < 1)
            return "Just now";
        if (timeSpan.TotalMinutes < 60)
            return $"{(int)timeSpan.TotalMinutes} minute{((int)timeSpan.TotalMinutes == 1 ? "" : "s")} ago";
        if (timeSpan.TotalHours < 24)
            return $"{(int)timeSpan.TotalHours} hour{((int)timeSpan.TotalHours == 1 ? "" : "s")} ago";
        if (timeSpan.TotalDays < 7)
            return $"{(int)timeSpan.TotalDays} day{((int)timeSpan.TotalDays == 1 ? "" : "s")} ago";
        if (timeSpan.TotalDays < 30)
            return $"{(int)(timeSpan.TotalDays / 7)} week{((int)(timeSpan.TotalDays / 7) == 1 ? "" : "s")} ago";

        // Ages of 30 days or more show an abbreviated month, the day and a four-digit year, with
        // the month name taken from the current culture.
        return dateTime.ToString("MMM d, yyyy");
    }

    #endregion
}
