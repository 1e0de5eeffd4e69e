/*
 * Checks NotificationService in two ways. First, directly against storage: notifications are
 * created singly, in bulk and for a merchant group, then paged, counted, marked and deleted per
 * user. Second, through a web host: a SignalR client connected for one user and merchant must
 * receive only the pushes addressed to them. Every request built here carries the same Campaign
 * id, so campaign analytics cover what a test creates.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Common.Platform.Communications;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform;
using TorroZo.Services.Platform.Communications;

namespace Platform.Tests;

public class NotificationsTests
{
    /// <summary>
    /// Uses the Orders channel unless told otherwise. Bulk and group calls pass an empty user id,
    /// because their recipients come from the call's own arguments.
    /// </summary>
    private static CreateNotificationRequest Request(DbObjectId user, DbObjectId merchant, string title,
        NotificationChannel channel = NotificationChannel.Orders) => new()
    {
        UserId = user, MerchantId = merchant, Title = title, Channel = channel, CampaignId = Campaign
    };

    private static readonly DbObjectId Campaign = DbObjectId.NewId();

    [Fact]
    public async Task Notifications_are_created_listed_counted_marked_and_deleted()
    {
        var notifications = PlatformTestHost.Start().GetRequiredService<NotificationService>();
        var (ann, bob, shop) = (DbObjectId.NewId(), DbObjectId.NewId(), DbObjectId.NewId());
        var first = await notifications.CreateNotificationAsync(Request(ann, shop, "Order paid"));
        await notifications.CreateNotificationAsync(Request(ann, shop, "Weekly offer", NotificationChannel.Marketing));
        await notifications.CreateBulkNotificationsAsync([ann, bob], Request(DbObjectId.Empty, shop, "Sale"));
        await notifications.CreateGroupNotificationAsync(shop, Request(DbObjectId.Empty, shop, "Maintenance"));

        // Offset 1 with limit 2 yields a two-item page, while the total still counts all four
        // matches for Ann within the shop.
        var (page, total) = await notifications.GetNotificationsAsync(ann, shop, limit: 2, offset: 1);
        Assert.Equal((4, 2), (total, page.Count));
        Assert.Equal(3, (await notifications.GetNotificationsAsync(ann)).TotalCount);
        // No target platforms were set on the request, so the stored notification is expected to
        // default to Both.
        Assert.Equal([NotificationPlatform.Both], first.TargetPlatforms);
        Assert.Equal(3, await notifications.GetUnreadCountAsync(ann));
        Assert.Equal(2, (await notifications.GetUnreadCountByChannelAsync(ann, shop))[NotificationChannel.Orders]);

        // Marking is one-shot and limited to the owner: a repeat returns false, and so does
        // another user marking Ann's notification.
        Assert.True(await notifications.MarkAsReadAsync(first.Id, ann));
        Assert.False(await notifications.MarkAsReadAsync(first.Id, ann));
        Assert.False(await notifications.MarkAsReadAsync(first.Id, bob));
        Assert.Equal(1, (await notifications.GetNotificationsAsync(ann, read: true)).TotalCount);
        Assert.True(await notifications.MarkAsClickedAsync(first.Id, ann));
        // Returns how many changed: two of Ann's three were still unread after the first one was
        // marked.
        Assert.Equal(2, await notifications.MarkAllAsReadAsync(ann));
        Assert.Equal(0, await notifications.GetUnreadCountAsync(ann));
        var analytics = await notifications.GetCampaignAnalyticsAsync(Campaign);
        // Click rate is clicked over sent: 1 / 4 = 0.25.
        Assert.Equal((4, 3, 1, 0.25m), (analytics.TotalSent, analytics.TotalRead, analytics.TotalClicked, analytics.ClickRate));

        // Only the owner may delete; once deleted, the owner's own lookup returns null.
        Assert.False(await notifications.DeleteNotificationAsync(first.Id, bob));
        Assert.True(await notifications.DeleteNotificationAsync(first.Id, ann));
        Assert.Null(await notifications.GetNotificationByIdAsync(first.Id, ann));
    }

    [Fact]
    public async Task A_connected_client_receives_the_pushes_for_its_user_and_its_merchant()
    {
        var (app, http) = await PlatformTestHost.StartWebAsync(_ => { });
        await using var _ = app;
        // Registers an app client whose key the hub connection below sends in the X-API-Key
        // header.
        await app.Services.GetRequiredService<PlatformDb>().GetCollection<AppClient>()
            .InsertOneAsync(new AppClient { Name = "Hub", ApiKey = "hub-key" });
        var (ann, shop) = (DbObjectId.NewId(), DbObjectId.NewId());
        await using var client = new HubConnectionBuilder()
            .WithUrl($"{http.BaseAddress}hubs/notifications?userId={ann}&merchantId={shop}", o => o.Headers["X-API-Key"] = "hub-key").Build();
        var received = new List<string>();
        // Keeps only the first UnreadCountUpdated value, because TrySetResult ignores later
        // pushes.
        var unread = new TaskCompletionSource<int>();
        // Handlers run off the test thread, so the list is locked both here and where it is read.
        client.On<ExtendedNotification>("NewNotification", n => { lock (received) received.Add(n.Title); });
        client.On<int>("UnreadCountUpdated", count => unread.TrySetResult(count));
        await client.StartAsync();

        var notifications = app.Services.GetRequiredService<NotificationService>();
        var mine = await notifications.CreateNotificationAsync(Request(ann, shop, "For Ann"));
        // Of the next three notifications, only the group one for this client's shop should
        // arrive; the others target another user or another merchant.
        await notifications.CreateNotificationAsync(Request(DbObjectId.NewId(), shop, "For someone else"));
        await notifications.CreateGroupNotificationAsync(shop, Request(DbObjectId.Empty, shop, "For the shop"));
        await notifications.CreateGroupNotificationAsync(DbObjectId.NewId(), Request(DbObjectId.Empty, shop, "For another shop"));
        await notifications.MarkAsReadAsync(mine.Id, ann);

        // The first unread count pushed is expected to be 0, which is sent after the mark-as-read.
        // The wait fails after ten seconds.
        Assert.Equal(0, await unread.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        lock (received)
            Assert.Equal(["For Ann", "For the shop"], received);
        await app.StopAsync();
    }
}
