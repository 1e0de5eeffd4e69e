using TorroZo.Data.Platform;

namespace TorroZo.Validation;

/// <summary>
/// The moves an order's status may make: Pending to Paid or Canceled; Paid to Processing,
/// Fulfilled, Canceled or Refunded; Processing to Fulfilled or Canceled; Fulfilled to Refunded.
/// Canceled and Refunded are final.
/// </summary>
public static class OrderStatusTransitions
{
    private static readonly Dictionary<OrderStatus, OrderStatus[]> Allowed = new()
    {
        [OrderStatus.Pending] = [OrderStatus.Paid, OrderStatus.Canceled],
        [OrderStatus.Paid] = [OrderStatus.Processing, OrderStatus.Fulfilled, OrderStatus.Canceled, OrderStatus.Refunded],
        [OrderStatus.Processing] = [OrderStatus.Fulfilled, OrderStatus.Canceled],
        [OrderStatus.Fulfilled] = [OrderStatus.Refunded]
    };

    /// <summary>Null when the move is allowed, else why it is not.</summary>
    public static string? ValidateStatusTransition(this OrderStatus from, OrderStatus to)
        => Allowed.TryGetValue(from, out var targets) && targets.Contains(to)
            ? null
            : $"An order cannot move from {from} to {to}.";
}
