namespace TorroZo.Common.Platform.Biz.Inventory;

/// <summary>What moved a stock record.</summary>
public enum StockOperationType
{
    SalesOrderReserve,
    SalesOrderCommit,
    SalesOrderCancellation,
    InventoryReceipt,
    AuditAdjustment
}

/// <summary>One numbered change to a stock record, with the sales order or shipment behind it.</summary>
public class ProductStockOperationLog : BaseEntity
{
    public string OperationNumber { get; set; } = string.Empty;

    public DbObjectId ProductStockId { get; set; }

    public DbObjectId? SalesOrderId { get; set; }

    public DbObjectId? ShipmentId { get; set; }

    public StockOperationType OperationType { get; set; }

    public decimal Volume { get; set; }

    public string? Reason { get; set; }
}
