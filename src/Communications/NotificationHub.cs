using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;

namespace TorroZo.Services.Platform.Communications;

/// <summary>
/// The live notification channel. A connection is its user's (the NameIdentifier or "sub" claim,
/// else the "userId" query value) and joins the group "merchant_{id}" of its merchant (the
/// "merchant_id" claim, else the "merchantId" query value). Clients only listen: the server sends
/// NewNotification, NotificationRead, NotificationDeleted and UnreadCountUpdated.
/// </summary>
public class NotificationHub : Hub
{
    public override async Task OnConnectedAsync()
    {
        var merchantId = Context.User?.FindFirst("merchant_id")?.Value
                         ?? Context.GetHttpContext()?.Request.Query["merchantId"].FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(merchantId))
            await Groups.AddToGroupAsync(Context.ConnectionId, $"merchant_{merchantId}");
        await base.OnConnectedAsync();
    }
}

/// <summary>Names the user of a <see cref="NotificationHub"/> connection, as the hub describes.</summary>
public class NotificationUserIdProvider : IUserIdProvider
{
    public string? GetUserId(HubConnectionContext connection)
        => connection.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value
           ?? connection.User?.FindFirst("sub")?.Value
           ?? connection.GetHttpContext()?.Request.Query["userId"].FirstOrDefault();
}
