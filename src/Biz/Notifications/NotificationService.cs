#nullable enable

using TorroZo.Common.Infrastructure;
using TorroZo.Restme;
using TorroZo.Restme.Abstractions;
using System;
using System.Threading.Tasks;

namespace TorroZo.Services.Platform.Biz.Notifications;

/// <summary>
/// Platform-specific Notification Service for publishing queue notifications
/// Uses the platform's default queue provider
/// </summary>
public class NotificationService : IScopedService, IOEliteService, INotificationService
{
    /// <summary>
    /// Supplies the queue service used for publishing; when it is not an IRestme, nothing is
    /// published.
    /// </summary>
    private readonly IAppConfig _appConfig;

    public NotificationService(IAppConfig appConfig)
    {
        _appConfig = appConfig;
    }

    /// <summary>
    /// Publish order status changed notification to the queue
    /// </summary>
    public async Task SendOrderStatusChangedAsync(string orderId, string newStatus, string customerId)
    {
        // Timestamps are UTC so consumers in any zone agree on ordering.
        var notification = new
        {
            Type = "OrderStatusChanged",
            OrderId = orderId,
            NewStatus = newStatus,
            CustomerId = customerId,
            Timestamp = DateTime.UtcNow
        };

        await PublishToQueueAsync("notifications.orders", notification);
    }

    /// <summary>
    /// Publish payment confirmed notification to the queue
    /// </summary>
    public async Task SendPaymentConfirmedAsync(string paymentId, string orderId)
    {
        var notification = new
        {
            Type = "PaymentConfirmed",
            PaymentId = paymentId,
            OrderId = orderId,
            Timestamp = DateTime.UtcNow
        };

        // Payment confirmations and failures share one queue and are told apart by the Type field.
        await PublishToQueueAsync("notifications.payments", notification);
    }

    /// <summary>
    /// Publish payment failed notification to the queue
    /// </summary>
    public async Task SendPaymentFailedAsync(string paymentId, string orderId, string reason)
    {
        var notification = new
        {
            Type = "PaymentFailed",
            PaymentId = paymentId,
            OrderId = orderId,
            Reason = reason,
            Timestamp = DateTime.UtcNow
        };

        await PublishToQueueAsync("notifications.payments", notification);
    }

    /// <summary>
    /// Publish notification to a queue using the platform queue provider
    /// </summary>
    private async Task PublishToQueueAsync(string queueName, object message)
    {
        // Every failure, including a missing queue or provider, ends silently, so callers cannot
        // tell whether a notification was sent.
        try
        {
            // Get app-level queue service from platform IAppConfig
            if (_appConfig.Queue is not IRestme restme)
                return;

            // Get the default queue provider
            var queueProvider = restme.GetProvider<IQueueProvider>("default");
            if (queueProvider == null)
                return;

            // passive: true asks the broker to check for the queue rather than declare it; the
            // durable and autoDelete flags accompany that request.
            await queueProvider.PublishAsync(
                message,
                queueName,
                uid: null,
                routingKey: null,
                durable: true,
                exclusive: false,
                autoDelete: true,
                type: "direct",
                passive: true);
        }
        catch (Exception)
        {
            // Notification failures shouldn't break order flow
        }
    }
}
