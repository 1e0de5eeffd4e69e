namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>Why a product's stock was adjusted by hand.</summary>
public enum StockAdjustmentReason
{
    Damage,
    Loss,
    Correction,
    Other
}

/// <summary>A stock adjustment to record.</summary>
public class CreateStockAdjustmentRequest
{
    public string ProductId { get; set; } = string.Empty;
    public string? VariantId { get; set; }
    public string? LocationId { get; set; }
    public int QuantityChange { get; set; }
    public StockAdjustmentReason Reason { get; set; }
    public string? ReasonNote { get; set; }
    public string? ReferenceNumber { get; set; }
}

/// <summary>A recorded stock adjustment, with the quantity before and after.</summary>
public class StockAdjustmentResponse
{
    public DbObjectId Id { get; set; }
    public DbObjectId ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public DbObjectId? VariantId { get; set; }
    public string? VariantName { get; set; }
    public DbObjectId? LocationId { get; set; }
    public string? LocationName { get; set; }
    public int QuantityBefore { get; set; }
    public int QuantityChange { get; set; }
    public int QuantityAfter { get; set; }
    public StockAdjustmentReason Reason { get; set; }
    public string? ReasonNote { get; set; }
    public string? ReferenceNumber { get; set; }
    public DbObjectId AdjustedBy { get; set; }
    public string AdjustedByName { get; set; } = string.Empty;
    public DateTime AdjustedOnUtc { get; set; }
}

/// <summary>Which stock adjustments to list.</summary>
public class ListStockAdjustmentsRequest
{
}

/// <summary>Where a stock transfer between two locations stands.</summary>
public enum StockTransferStatus
{
    Pending,
    InTransit,
    Completed,
    Cancelled
}

/// <summary>A stock transfer to start.</summary>
public class CreateStockTransferRequest
{
    public string ProductId { get; set; } = string.Empty;
    public string? VariantId { get; set; }
    public string FromLocationId { get; set; } = string.Empty;
    public string ToLocationId { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public string? Notes { get; set; }
    public string? ReferenceNumber { get; set; }
}

/// <summary>A stock transfer between two locations.</summary>
public class StockTransferResponse
{
    public DbObjectId Id { get; set; }
    public string TransferNumber { get; set; } = string.Empty;
    public DbObjectId ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public DbObjectId? VariantId { get; set; }
    public string? VariantName { get; set; }
    public DbObjectId FromLocationId { get; set; }
    public string FromLocationName { get; set; } = string.Empty;
    public DbObjectId ToLocationId { get; set; }
    public string ToLocationName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public StockTransferStatus Status { get; set; }
    public string? Notes { get; set; }
    public string? ReferenceNumber { get; set; }
    public DbObjectId CreatedBy { get; set; }
    public string CreatedByName { get; set; } = string.Empty;
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? ShippedOnUtc { get; set; }
    public DateTime? ReceivedOnUtc { get; set; }
}

/// <summary>A new status for a stock transfer.</summary>
public class UpdateStockTransferStatusRequest
{
    public StockTransferStatus Status { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Which stock transfers to list.</summary>
public class ListStockTransfersRequest
{
}

/// <summary>What a stock alert warns of.</summary>
public enum StockAlertType
{
    BelowReorderPoint,
    OutOfStock
}

/// <summary>Which stock alerts to list.</summary>
public class ListStockAlertsRequest
{
}

/// <summary>A product whose stock at a location needs attention.</summary>
public class StockAlertResponse
{
    public DbObjectId ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public DbObjectId LocationId { get; set; }
    public string LocationName { get; set; } = string.Empty;
    public int CurrentQuantity { get; set; }
    public int ReorderPoint { get; set; }
    public StockAlertType AlertType { get; set; }
    public string AlertMessage { get; set; } = string.Empty;
    public DateTime CheckedOnUtc { get; set; }
}

/// <summary>The location to value stock at; none for all.</summary>
public class InventoryValuationRequest
{
    public string? LocationId { get; set; }
}

/// <summary>The value of one product's stock on hand.</summary>
public class InventoryValuationResponse
{
    public DbObjectId ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public int QuantityOnHand { get; set; }
    public decimal UnitCost { get; set; }
    public decimal TotalValue { get; set; }
    public DbObjectId? LocationId { get; set; }
    public string? LocationName { get; set; }
}

/// <summary>The period of a stock movement report.</summary>
public class StockMovementReportRequest
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

/// <summary>One product's stock movements over a period.</summary>
public class StockMovementReportResponse
{
    public DbObjectId ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public int OpeningStock { get; set; }
    public int Received { get; set; }
    public int Sold { get; set; }
    public int Returned { get; set; }
    public int Adjusted { get; set; }
    public int Transferred { get; set; }
    public int ClosingStock { get; set; }
}
