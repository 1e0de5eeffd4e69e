namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>The kind of a sales channel.</summary>
public enum SalesChannelType
{
    Unknown,
    Website,
    Marketplace,
    PointOfSale
}
