namespace TorroZo;

/// <summary>
/// The kind of a sales channel. It stands in the enclosing namespace because the channel services
/// of Biz/OmniChannel, OmniChannel and Biz/Sales and the commission calculator all name it.
/// </summary>
public enum SalesChannelType
{
    Unknown,
    Online,
    Marketplace,
    Retail,
    Website,
    PointOfSale
}
