namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>A postal address of a supplier or a warehouse.</summary>
public class AddressInfo
{
    public string? Street1 { get; set; }
    public string? City { get; set; }
    public string? StateProvince { get; set; }
    public string? PostalCode { get; set; }
    public string? Country { get; set; }
}

/// <summary>The person to reach at a warehouse.</summary>
public class ContactInfo
{
    public string? ContactName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
}

/// <summary>Whether a supplier is used.</summary>
public enum SupplierStatus
{
    Active,
    Inactive
}

/// <summary>When a supplier's invoices fall due.</summary>
public enum PaymentTerms
{
    DueOnReceipt,
    Net30,
    Net60,
    Net90
}

/// <summary>A supplier to create.</summary>
public class CreateSupplierRequest
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Website { get; set; }
    public AddressInfo? Address { get; set; }
    public string? ContactPerson { get; set; }
    public SupplierStatus Status { get; set; }
    public PaymentTerms PaymentTerms { get; set; }
    public string? TaxId { get; set; }
}

/// <summary>The supplier fields to change; null leaves a field as it is.</summary>
public class UpdateSupplierRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Website { get; set; }
    public AddressInfo? Address { get; set; }
    public string? ContactPerson { get; set; }
    public SupplierStatus? Status { get; set; }
    public PaymentTerms? PaymentTerms { get; set; }
    public string? TaxId { get; set; }
}

/// <summary>A supplier and what was bought from it.</summary>
public class SupplierResponse
{
    public DbObjectId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Website { get; set; }
    public AddressInfo? Address { get; set; }
    public string? ContactPerson { get; set; }
    public SupplierStatus Status { get; set; }
    public PaymentTerms PaymentTerms { get; set; }
    public string? TaxId { get; set; }
    public int TotalPurchaseOrders { get; set; }
    public decimal TotalPurchaseValue { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? ModifiedOnUtc { get; set; }
}

/// <summary>Which suppliers to list.</summary>
public class ListSuppliersRequest
{
}

/// <summary>Where a purchase order stands.</summary>
public enum PurchaseOrderStatus
{
    Draft,
    Confirmed,
    PartiallyReceived,
    Completed,
    Cancelled
}

/// <summary>A purchase order to place with a supplier.</summary>
public class CreatePurchaseOrderRequest
{
    public string SupplierId { get; set; } = string.Empty;
    public string? WarehouseId { get; set; }
    public DateTime? ExpectedDeliveryDate { get; set; }
    public List<PurchaseOrderLineRequest> Items { get; set; } = [];
    public string? Notes { get; set; }
    public string? ReferenceNumber { get; set; }
}

/// <summary>One product line to order; the discount comes off the whole line.</summary>
public class PurchaseOrderLineRequest
{
    public string ProductId { get; set; } = string.Empty;
    public string? VariantId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal? Discount { get; set; }
}

/// <summary>A purchase order with its totals.</summary>
public class PurchaseOrderResponse
{
    public DbObjectId Id { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public DbObjectId SupplierId { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public DbObjectId? WarehouseId { get; set; }
    public string? WarehouseName { get; set; }
    public PurchaseOrderStatus Status { get; set; }
    public DateTime OrderDate { get; set; }
    public DateTime? ExpectedDeliveryDate { get; set; }
    public DateTime? ActualDeliveryDate { get; set; }
    public List<PurchaseOrderLineResponse> Items { get; set; } = [];
    public decimal Subtotal { get; set; }
    public decimal Tax { get; set; }
    public decimal ShippingCost { get; set; }
    public decimal Total { get; set; }
    public string? Notes { get; set; }
    public string? ReferenceNumber { get; set; }
    public DbObjectId CreatedBy { get; set; }
    public string CreatedByName { get; set; } = string.Empty;
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? ModifiedOnUtc { get; set; }
}

/// <summary>One line of a purchase order, with what has been received.</summary>
public class PurchaseOrderLineResponse
{
    public DbObjectId ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string Sku { get; set; } = string.Empty;
    public DbObjectId? VariantId { get; set; }
    public string? VariantName { get; set; }
    public int QuantityOrdered { get; set; }
    public int QuantityReceived { get; set; }
    public int QuantityRemaining { get; set; }
    public decimal UnitCost { get; set; }
    public decimal Discount { get; set; }
    public decimal LineTotal { get; set; }
}

/// <summary>A new status for a purchase order.</summary>
public class UpdatePurchaseOrderStatusRequest
{
    public PurchaseOrderStatus Status { get; set; }
    public string? Notes { get; set; }
}

/// <summary>Goods received against a purchase order.</summary>
public class ReceivePurchaseOrderRequest
{
    public List<ReceivePurchaseOrderLineRequest> Items { get; set; } = [];
}

/// <summary>How much of a product (and variant) arrived.</summary>
public class ReceivePurchaseOrderLineRequest
{
    public string ProductId { get; set; } = string.Empty;
    public string? VariantId { get; set; }
    public int QuantityReceived { get; set; }
}

/// <summary>Which purchase orders to list.</summary>
public class ListPurchaseOrdersRequest
{
}
