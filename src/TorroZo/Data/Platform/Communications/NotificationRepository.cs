using TorroZo.Common.Platform.Communications;

namespace TorroZo.Data.Platform.Communications;

/// <summary>
/// In-app notifications. A user's list holds the user's own notifications and, when a merchant is
/// given, that merchant's group notifications (empty user id); counts, marks and deletes touch
/// the user's own only.
/// </summary>
public class NotificationRepository(PlatformDb db) : PlatformRepository<Notification>(db)
{
    public async Task<List<Notification>> CreateManyAsync(List<Notification> notifications)
    {
        foreach (var notification in notifications)
            await CreateAsync(notification);
        return notifications;
    }

    /// <summary>One page of the user's notifications, newest first, and how many match in all.</summary>
    public async Task<(NotificationCollection, int)> GetByUserIdAsync(DbObjectId userId, DbObjectId? merchantId,
        NotificationChannel? channel, bool? read, NotificationPriority? priority, int limit, int offset)
    {
        var matching = await Db.GetQuery<Notification>()
            .Where(n => (n.UserId == userId || (n.UserId == DbObjectId.Empty && merchantId != null && n.MerchantId == merchantId))
                        && (merchantId == null || n.MerchantId == merchantId)
                        && (channel == null || n.Channel == channel) && (read == null || n.Read == read)
                        && (priority == null || n.Priority == priority))
            .OrderByDescending(n => n.CreatedAt).ToListAsync();
        return ([.. matching.Skip(offset).Take(limit)], matching.Count);
    }

    public Task<Notification?> GetByIdAsync(DbObjectId id, DbObjectId userId)
        => Db.GetQuery<Notification>().Where(n => n.Id == id && n.UserId == userId).FetchAsync();

    public async Task<int> GetUnreadCountAsync(DbObjectId userId, DbObjectId? merchantId)
        => (await UnreadAsync(userId, merchantId)).Count;

    public async Task<Dictionary<NotificationChannel, int>> GetUnreadCountByChannelAsync(DbObjectId userId, DbObjectId? merchantId)
        => (await UnreadAsync(userId, merchantId)).GroupBy(n => n.Channel).ToDictionary(g => g.Key, g => g.Count());

    /// <summary>False when the user has no such unread notification.</summary>
    public async Task<bool> MarkAsReadAsync(DbObjectId id, DbObjectId userId)
        => await GetByIdAsync(id, userId) is { Read: false } notification && await MarkReadAsync(notification);

    /// <summary>Marks every unread notification of the user (of the merchant, when given) read; returns how many.</summary>
    public async Task<long> MarkAllAsReadAsync(DbObjectId userId, DbObjectId? merchantId)
    {
        long marked = 0;
        foreach (var notification in await UnreadAsync(userId, merchantId))
            marked += await MarkReadAsync(notification) ? 1 : 0;
        return marked;
    }

    /// <summary>Records the click, which also reads the notification; false when the user has no such notification.</summary>
    public async Task<bool> MarkAsClickedAsync(DbObjectId id, DbObjectId userId)
    {
        if (await GetByIdAsync(id, userId) is not { } notification)
            return false;
        notification.Clicked = true;
        notification.ClickedAt ??= DateTime.UtcNow;
        notification.ReadAt ??= notification.ClickedAt;
        notification.Read = true;
        return await UpdateAsync(notification);
    }

    public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId userId)
        => (await Db.GetQuery<Notification>().Where(n => n.Id == id && n.UserId == userId).DeleteAsync()).DeletedCount > 0;

    public async Task<CampaignNotificationAnalytics> GetCampaignAnalyticsAsync(DbObjectId campaignId)
    {
        var sent = await Db.GetQuery<Notification>().Where(n => n.CampaignId == campaignId).ToListAsync();
        var read = sent.Count(n => n.Read);
        var clicked = sent.Count(n => n.Clicked);
        return new CampaignNotificationAnalytics
        {
            CampaignId = campaignId,
            TotalSent = sent.Count,
            TotalRead = read,
            TotalClicked = clicked,
            ReadRate = sent.Count > 0 ? Math.Round((decimal)read / sent.Count, 4) : 0,
            ClickRate = sent.Count > 0 ? Math.Round((decimal)clicked / sent.Count, 4) : 0
        };
    }

    private Task<List<Notification>> UnreadAsync(DbObjectId userId, DbObjectId? merchantId)
        => Db.GetQuery<Notification>()
            .Where(n => n.UserId == userId && !n.Read && (merchantId == null || n.MerchantId == merchantId)).ToListAsync();

    private Task<bool> MarkReadAsync(Notification notification)
    {
        notification.Read = true;
        notification.ReadAt = DateTime.UtcNow;
        return UpdateAsync(notification);
    }
}
