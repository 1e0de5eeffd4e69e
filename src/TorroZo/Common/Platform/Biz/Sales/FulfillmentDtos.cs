namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>Where a fulfilment stands; the steps rise in tens, in the order they happen.</summary>
public enum FulfillmentStatus
{
    Pending = 0,
    Processing = 10,
    Picked = 20,
    Packed = 30,
    Shipped = 40,
    Delivered = 50,
    Cancelled = 60
}

/// <summary>A fulfilment to create for an order.</summary>
public class CreateFulfillmentRequest
{
    public string OrderId { get; set; } = string.Empty;
    public List<FulfillmentLineRequest> Items { get; set; } = [];
    public string? WarehouseId { get; set; }
    public string? Notes { get; set; }
}

/// <summary>One order line to fulfil, and how much of it.</summary>
public class FulfillmentLineRequest
{
    public string OrderLineItemId { get; set; } = string.Empty;
    public int QuantityToFulfill { get; set; }
    public string? LocationId { get; set; }
}

/// <summary>A fulfilment of an order.</summary>
public class FulfillmentResponse
{
    public DbObjectId Id { get; set; }
    public DbObjectId OrderId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public FulfillmentStatus Status { get; set; }
    public List<FulfillmentLineResponse> Items { get; set; } = [];
    public DbObjectId? WarehouseId { get; set; }
    public string? WarehouseName { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? PickedOnUtc { get; set; }
    public DateTime? PackedOnUtc { get; set; }
    public DateTime? ShippedOnUtc { get; set; }
    public string? Notes { get; set; }
    public string? TrackingNumber { get; set; }
    public string? Carrier { get; set; }
}

/// <summary>One line of a fulfilment.</summary>
public class FulfillmentLineResponse
{
    public DbObjectId LineItemId { get; set; }
    public DbObjectId ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public int QuantityOrdered { get; set; }
    public int QuantityFulfilled { get; set; }
    public int QuantityRemaining { get; set; }
    public string? LocationId { get; set; }
}

/// <summary>A page of fulfilments.</summary>
public class ListFulfillmentsRequest
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

/// <summary>A new status for a fulfilment.</summary>
public class UpdateFulfillmentStatusRequest
{
    public FulfillmentStatus Status { get; set; }
    public string? Notes { get; set; }
}

/// <summary>The carrier's tracking of a shipped fulfilment.</summary>
public class AddTrackingInfoRequest
{
    public string TrackingNumber { get; set; } = string.Empty;
    public string Carrier { get; set; } = string.Empty;
}

/// <summary>What to pick from the warehouse for a fulfilment.</summary>
public class PickListResponse
{
    public DbObjectId FulfillmentId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime CreatedOnUtc { get; set; }
    public string WarehouseName { get; set; } = string.Empty;
    public List<PickListItem> Items { get; set; } = [];
    public int TotalItems { get; set; }
}

/// <summary>One product to pick, and the bin it is in.</summary>
public class PickListItem
{
    public DbObjectId ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public string LocationBin { get; set; } = string.Empty;
    public string Barcode { get; set; } = string.Empty;
    public bool IsPicked { get; set; }
}
