namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>A merchant's sales order to a customer.</summary>
public class SalesOrder : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId CustomerId { get; set; }
}
