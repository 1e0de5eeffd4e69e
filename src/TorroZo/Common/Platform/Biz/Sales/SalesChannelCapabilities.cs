namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>What a sales channel can do.</summary>
public class SalesChannelCapabilities
{
}
