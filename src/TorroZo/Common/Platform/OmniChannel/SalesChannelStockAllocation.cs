namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>
/// Stock of a merchant's product set aside for one sales channel, with the thresholds that flag it
/// as low and that trigger a restock. What is reserved is no longer available.
/// </summary>
public class SalesChannelStockAllocation : BaseEntity
{
    public DbObjectId MerchantId { get; set; }

    public DbObjectId SalesChannelId { get; set; }

    public DbObjectId ProductId { get; set; }

    public DbObjectId? ProductVariantId { get; set; }

    public SalesChannelStockAllocationType AllocationType { get; set; }

    public decimal AllocationQuantity { get; set; }

    public decimal ReservedQuantity { get; set; }

    public decimal AvailableQuantity => AllocationQuantity - ReservedQuantity;

    public SalesChannelFulfillmentType FulfillmentType { get; set; }

    /// <summary>At or below this available quantity the allocation is low on stock.</summary>
    public decimal MinimumStockThreshold { get; set; }

    /// <summary>At or below this available quantity the allocation needs a restock.</summary>
    public decimal ReorderTriggerQuantity { get; set; }

    public decimal MaxAllocationQuantity { get; set; }

    public bool AutoRestockEnabled { get; set; }

    public SalesChannelStockStatus StockStatus { get; set; }

    public DateTime? LastRestockUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
