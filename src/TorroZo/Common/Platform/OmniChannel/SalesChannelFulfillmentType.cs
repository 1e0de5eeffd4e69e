namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>Who ships a channel's orders: the merchant or the channel.</summary>
public enum SalesChannelFulfillmentType
{
    Merchant,
    Channel
}
