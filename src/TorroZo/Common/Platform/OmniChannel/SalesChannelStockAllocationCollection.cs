namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>A page of channel stock allocations.</summary>
public class SalesChannelStockAllocationCollection : BaseEntityCollection<SalesChannelStockAllocation>
{
}
