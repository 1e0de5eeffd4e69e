namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>Where a sales order stands: stock is reserved while Draft, committed on Confirmed, released on Cancelled.</summary>
public enum OrderStatus
{
    Draft,
    Confirmed,
    Shipped,
    Delivered,
    Cancelled
}
