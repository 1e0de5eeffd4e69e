namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>A page of sales orders.</summary>
public class SalesOrderCollection : BaseEntityCollection<SalesOrder>
{
}
