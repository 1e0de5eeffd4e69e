namespace TorroZo.Biz.OmniChannel;

/// <summary>
/// Stock of one SKU set aside for one channel, known by the channel's name (which the service
/// also passes as the channel id). What is reserved is no longer available.
/// </summary>
public class SalesChannelStockAllocation : BaseEntity
{
    public string ChannelName { get; set; } = string.Empty;

    public string ProductSku { get; set; } = string.Empty;

    public int AllocatedQuantity { get; set; }

    public int ReservedQuantity { get; set; }

    public int AvailableQuantity => AllocatedQuantity - ReservedQuantity;
}
