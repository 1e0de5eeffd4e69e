namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>The stock state of a channel allocation.</summary>
public enum SalesChannelStockStatus
{
    NotAllocated,
    InStock,
    LowStock,
    OutOfStock
}
