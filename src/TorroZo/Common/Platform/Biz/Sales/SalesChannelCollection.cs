namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>A page of sales channels.</summary>
public class SalesChannelCollection : BaseEntityCollection<SalesChannel>
{
}
