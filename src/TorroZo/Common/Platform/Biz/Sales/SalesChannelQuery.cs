namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>One page (from 0) of a merchant's channels; a type or activity that is set must match.</summary>
public class SalesChannelQuery
{
    public DbObjectId MerchantId { get; set; }
    public SalesChannelType? Type { get; set; }
    public bool? IsActive { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}
