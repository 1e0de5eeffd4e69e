namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>A merchant's sales order to a customer, numbered per merchant.</summary>
public class SalesOrder : BaseEntity
{
    public string OrderNumber { get; set; } = string.Empty;

    public DbObjectId OwnerMerchantId { get; set; }

    public DbObjectId CustomerId { get; set; }

    public List<SalesOrderItem>? Items { get; set; }
}
