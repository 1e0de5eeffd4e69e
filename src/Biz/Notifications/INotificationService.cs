namespace TorroZo.Services.Platform.Biz.Notifications;

/// <summary>
/// Service interface for sending notifications to customers.
/// Notifications are sent for order status changes, payment confirmations, and other events.
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// Send notification when order status changes
    /// </summary>
    /// <param name="orderId">The order ID that changed</param>
    /// <param name="newStatus">The new order status</param>
    /// <param name="customerId">The customer ID to notify</param>
    Task SendOrderStatusChangedAsync(string orderId, string newStatus, string customerId);

    /// <summary>
    /// Send notification when payment is confirmed
    /// </summary>
    /// <param name="paymentId">The payment ID</param>
    /// <param name="orderId">The associated order ID</param>
    Task SendPaymentConfirmedAsync(string paymentId, string orderId);

    /// <summary>
    /// Send notification when payment fails
    /// </summary>
    /// <param name="paymentId">The payment ID</param>
    /// <param name="orderId">The associated order ID</param>
    /// <param name="reason">The failure reason</param>
    Task SendPaymentFailedAsync(string paymentId, string orderId, string reason);
}
