namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>The commission a sales channel takes.</summary>
public class SalesChannelCommissionStructure
{
}
