namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>Which sales orders to find; each id that is set must match.</summary>
public class SalesOrderQuery
{
    public DbObjectId CustomerId { get; set; }
    public DbObjectId MerchantId { get; set; }
}
