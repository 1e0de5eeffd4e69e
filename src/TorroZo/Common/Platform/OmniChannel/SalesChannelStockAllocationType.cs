namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>Whether stock is set aside for the channel alone or shared with other channels.</summary>
public enum SalesChannelStockAllocationType
{
    Dedicated,
    Shared
}
