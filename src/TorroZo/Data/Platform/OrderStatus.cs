namespace TorroZo.Data.Platform;

/// <summary>Where an order stands; stored as its number.</summary>
public enum OrderStatus
{
    Pending,
    Paid,
    Processing,
    Fulfilled,
    Canceled,
    Refunded,

    /// <summary>The same status as <see cref="Canceled"/>, under the other spelling.</summary>
    Cancelled = Canceled
}
