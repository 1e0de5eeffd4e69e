/*
 * Builds supplier and purchase order responses in memory for create, get, update, receive and list
 * operations. Each method logs its call and then returns its result through an already completed
 * task. The update and receive methods first call the matching get method and then change the
 * object it returns, so their results start from what that get method builds. Creating a purchase
 * order derives line totals, subtotal, tax and total from the request items. Receiving adds the
 * delivered quantities to matching lines and derives the new order status from the remaining
 * quantities.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Sales;

namespace TorroZo.Services.Platform.Biz.Sales;

/// <summary>
/// Supplier and purchase order service implementation
/// This is a demonstration service with sample data
/// </summary>
public class SupplierPurchaseOrderService
{
    /// <summary>
    /// The injected logger, set once in the constructor, is the only state the class holds, so no
    /// data carries over from one call to the next.
    /// </summary>
    private ILogger<SupplierPurchaseOrderService> _logger;

    public SupplierPurchaseOrderService(ILogger<SupplierPurchaseOrderService> logger)
    {
        _logger = logger;
    }

    #region Supplier Operations

    /// <summary>
    /// Copies the request fields onto a new response with a freshly generated Id. The purchase
    /// counters start at zero and the creation time is the current UTC time.
    /// </summary>
    public async Task<SupplierResponse> CreateSupplierAsync(CreateSupplierRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Creating supplier {SupplierName}", request.Name);

        var supplier = new SupplierResponse
        {
            Id = DbObjectId.NewId(),
            Name = request.Name,
            Code = request.Code,
            Description = request.Description,
            Email = request.Email,
            Phone = request.Phone,
            Website = request.Website,
            Address = request.Address,
            ContactPerson = request.ContactPerson,
            Status = request.Status,
            PaymentTerms = request.PaymentTerms,
            TaxId = request.TaxId,
            TotalPurchaseOrders = 0,
            TotalPurchaseValue = 0,
            CreatedOnUtc = DateTime.UtcNow
        };

        // Awaiting an already completed task gives the async method an await without any real
        // asynchronous work, so the result is ready as soon as the method returns.
        await Task.CompletedTask;
        return supplier;
    }

    /// <summary>
    /// The Id is parsed from the given string and every other field is a constant. The creation
    /// time is computed as twelve months before the current time on each call.
    /// </summary>
    public async Task<SupplierResponse> GetSupplierByIdAsync(string id, DbObjectId merchantId)
    {
        _logger.LogInformation("Getting supplier {SupplierId}", id);

        var supplier = new SupplierResponse
        {
            Id = new DbObjectId(id),
            Name = "Tech Supplies Inc.",
            Code = "SUP-001",
            Description = "Electronics and computer equipment supplier",
            Email = "orders@techsupplies.com",
            Phone = "+1-555-0200",
            Website = "https://techsupplies.com",
            Address = new AddressInfo
            {
                Street1 = "456 Industrial Park",
                City = "San Francisco",
                StateProvince = "CA",
                PostalCode = "94103",
                Country = "USA"
            },
            ContactPerson = "Jane Supplier",
            Status = SupplierStatus.Active,
            PaymentTerms = PaymentTerms.Net30,
            TaxId = "12-3456789",
            TotalPurchaseOrders = 45,
            TotalPurchaseValue = 850000,
            CreatedOnUtc = DateTime.UtcNow.AddMonths(-12)
        };

        await Task.CompletedTask;
        return supplier;
    }

    public async Task<SupplierResponse> UpdateSupplierAsync(string id, UpdateSupplierRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Updating supplier {SupplierId}", id);

        var supplier = await GetSupplierByIdAsync(id, merchantId);

        if (supplier != null)
        {
            // Name is skipped when it is null or empty, so an empty name never clears it. The
            // other text fields are checked only for null, so an empty string such as Email = ""
            // does overwrite the stored value.
            if (!string.IsNullOrEmpty(request.Name)) supplier.Name = request.Name;
            if (request.Description != null) supplier.Description = request.Description;
            if (request.Email != null) supplier.Email = request.Email;
            if (request.Phone != null) supplier.Phone = request.Phone;
            if (request.Website != null) supplier.Website = request.Website;
            if (request.Address != null) supplier.Address = request.Address;
            if (request.ContactPerson != null) supplier.ContactPerson = request.ContactPerson;
            // Status and PaymentTerms are nullable in the request, and a value is applied only
            // when HasValue is true.
            if (request.Status.HasValue) supplier.Status = request.Status.Value;
            if (request.PaymentTerms.HasValue) supplier.PaymentTerms = request.PaymentTerms.Value;
            if (request.TaxId != null) supplier.TaxId = request.TaxId;

            // The modification time is stamped only inside the found branch, after every field has
            // been applied.
            supplier.ModifiedOnUtc = DateTime.UtcNow;
        }

        await Task.CompletedTask;
        return supplier;
    }

    /// <summary>
    /// Builds two entries whose Ids are regenerated on every call, so the same logical entry gets a
    /// different Id each time.
    /// </summary>
    public async Task<(List<SupplierResponse> Items, int TotalCount)> ListSuppliersAsync(ListSuppliersRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Listing suppliers");

        var items = new List<SupplierResponse>
        {
            new SupplierResponse
            {
                Id = DbObjectId.NewId(),
                Name = "Tech Supplies Inc.",
                Code = "SUP-001",
                Email = "orders@techsupplies.com",
                Phone = "+1-555-0200",
                Status = SupplierStatus.Active,
                PaymentTerms = PaymentTerms.Net30,
                TotalPurchaseOrders = 45,
                TotalPurchaseValue = 850000,
                CreatedOnUtc = DateTime.UtcNow.AddMonths(-12)
            },
            new SupplierResponse
            {
                Id = DbObjectId.NewId(),
                Name = "Office Supplies Co.",
                Code = "SUP-002",
                Email = "sales@officesupplies.com",
                Phone = "+1-555-0300",
                Status = SupplierStatus.Active,
                PaymentTerms = PaymentTerms.Net60,
                TotalPurchaseOrders = 32,
                TotalPurchaseValue = 520000,
                CreatedOnUtc = DateTime.UtcNow.AddMonths(-8)
            }
        };

        await Task.CompletedTask;
        // TotalCount is the size of the returned list, which is 2 here.
        return (items, items.Count);
    }

    #endregion

    #region Purchase Order Operations

    public async Task<PurchaseOrderResponse> CreatePurchaseOrderAsync(CreatePurchaseOrderRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        _logger.LogInformation("Creating purchase order for supplier {SupplierId}", request.SupplierId);

        // Calculate totals
        var subtotal = request.Items.Sum(x => (x.UnitCost * x.Quantity) - (x.Discount ?? 0));
        // The subtotal subtracts each line's Discount once from that line's UnitCost × Quantity,
        // so the discount is a per-line amount, not a per-unit one. For example, lines (20, 3,
        // discount 5) and (10, 2, no discount) give 55 + 20 = 75, then tax 7.5 and total 82.5.
        var tax = subtotal * 0.1m; // 10% tax
        var total = subtotal + tax;

        // The order number is "PO-" followed by the 32 hex digits of the Guid in "N" format, with
        // no hyphens. LineTotal below uses the same formula as the subtotal, so the lines add up
        // to Subtotal. ShippingCost is 0, so Total equals Subtotal plus Tax.
        var purchaseOrder = new PurchaseOrderResponse
        {
            Id = DbObjectId.NewId(),
            OrderNumber = $"PO-{Guid.NewGuid():N}",
            SupplierId = new DbObjectId(request.SupplierId),
            SupplierName = "Tech Supplies Inc.",
            WarehouseId = string.IsNullOrEmpty(request.WarehouseId) ? null : new DbObjectId(request.WarehouseId),
            WarehouseName = string.IsNullOrEmpty(request.WarehouseId) ? null : "Main Warehouse",
            Status = PurchaseOrderStatus.Draft,
            OrderDate = DateTime.UtcNow,
            ExpectedDeliveryDate = request.ExpectedDeliveryDate,
            Items = request.Items.Select(item => new PurchaseOrderLineResponse
            {
                ProductId = new DbObjectId(item.ProductId),
                ProductName = "Sample Product",
                Sku = $"SKU-{DateTime.UtcNow.Ticks % 10000}",
                VariantId = string.IsNullOrEmpty(item.VariantId) ? null : new DbObjectId(item.VariantId),
                VariantName = string.IsNullOrEmpty(item.VariantId) ? null : "Variant Name",
                QuantityOrdered = item.Quantity,
                QuantityReceived = 0,
                QuantityRemaining = item.Quantity,
                UnitCost = item.UnitCost,
                Discount = item.Discount ?? 0,
                LineTotal = (item.UnitCost * item.Quantity) - (item.Discount ?? 0)
            }).ToList(),
            Subtotal = subtotal,
            Tax = tax,
            ShippingCost = 0,
            Total = total,
            Notes = request.Notes,
            ReferenceNumber = request.ReferenceNumber,
            CreatedBy = userId,
            CreatedByName = "John Doe",
            CreatedOnUtc = DateTime.UtcNow
        };

        await Task.CompletedTask;
        return purchaseOrder;
    }

    public async Task<PurchaseOrderResponse> GetPurchaseOrderByIdAsync(string id, DbObjectId merchantId)
    {
        _logger.LogInformation("Getting purchase order {PurchaseOrderId}", id);

        // The figures agree with each other: 50 × 500 = 25000, tax 2500 is 10% of that, and adding
        // 500 shipping gives 28000. The single line has no VariantId and nothing received yet,
        // which is the state ReceivePurchaseOrderAsync starts from.
        var purchaseOrder = new PurchaseOrderResponse
        {
            Id = new DbObjectId(id),
            OrderNumber = $"PO-{DateTime.UtcNow:yyyyMMdd}-1234",
            SupplierId = DbObjectId.NewId(),
            SupplierName = "Tech Supplies Inc.",
            WarehouseId = DbObjectId.NewId(),
            WarehouseName = "Main Warehouse",
            Status = PurchaseOrderStatus.Confirmed,
            OrderDate = DateTime.UtcNow.AddDays(-5),
            ExpectedDeliveryDate = DateTime.UtcNow.AddDays(10),
            Items = new List<PurchaseOrderLineResponse>
            {
                new PurchaseOrderLineResponse
                {
                    ProductId = DbObjectId.NewId(),
                    ProductName = "Laptop",
                    Sku = "LAPTOP-001",
                    QuantityOrdered = 50,
                    QuantityReceived = 0,
                    QuantityRemaining = 50,
                    UnitCost = 500,
                    Discount = 0,
                    LineTotal = 25000
                }
            },
            Subtotal = 25000,
            Tax = 2500,
            ShippingCost = 500,
            Total = 28000,
            CreatedBy = DbObjectId.NewId(),
            CreatedByName = "John Doe",
            CreatedOnUtc = DateTime.UtcNow.AddDays(-5)
        };

        await Task.CompletedTask;
        return purchaseOrder;
    }

    /// <summary>
    /// Any requested status is written as is, with no check on the current status. Notes are
    /// replaced only when non-empty, so an empty value keeps the existing notes.
    /// </summary>
    public async Task<PurchaseOrderResponse> UpdatePurchaseOrderStatusAsync(string id, UpdatePurchaseOrderStatusRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        _logger.LogInformation("Updating purchase order {PurchaseOrderId} status to {Status}", id, request.Status);

        var purchaseOrder = await GetPurchaseOrderByIdAsync(id, merchantId);

        if (purchaseOrder != null)
        {
            purchaseOrder.Status = request.Status;

            if (!string.IsNullOrEmpty(request.Notes))
            {
                purchaseOrder.Notes = request.Notes;
            }

            purchaseOrder.ModifiedOnUtc = DateTime.UtcNow;
        }

        await Task.CompletedTask;
        return purchaseOrder;
    }

    /// <summary>
    /// Each call starts again from the order built by GetPurchaseOrderByIdAsync, so quantities add
    /// up only across entries within a single request.
    /// </summary>
    public async Task<PurchaseOrderResponse> ReceivePurchaseOrderAsync(string id, ReceivePurchaseOrderRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        _logger.LogInformation("Receiving purchase order {PurchaseOrderId}", id);

        var purchaseOrder = await GetPurchaseOrderByIdAsync(id, merchantId);

        if (purchaseOrder != null)
        {
            // Update received quantities
            foreach (var receivedItem in request.Items)
            {
                // A line matches on its ProductId string. If the request gives no VariantId, any
                // variant of that product matches. Only the first matching line is updated, and an
                // entry that matches no line is skipped without an error.
                var poLine = purchaseOrder.Items.FirstOrDefault(x =>
                    x.ProductId.ToString() == receivedItem.ProductId &&
                    (string.IsNullOrEmpty(receivedItem.VariantId) || x.VariantId?.ToString() == receivedItem.VariantId));

                if (poLine != null)
                {
                    poLine.QuantityReceived += receivedItem.QuantityReceived;
                    // The remaining quantity is clamped at zero. For example, ordered 50 with two
                    // entries of 30 gives received 60 and remaining 0, not -10.
                    poLine.QuantityRemaining = Math.Max(0, poLine.QuantityOrdered - poLine.QuantityReceived);
                }
            }

            // Update status based on received quantities
            var allItemsReceived = purchaseOrder.Items.All(x => x.QuantityRemaining == 0);
            // Completed takes precedence and also records the delivery time. PartiallyReceived
            // needs at least one line that is received but not finished. If one line is fully
            // received and another has nothing yet, neither condition holds, so the status is left
            // as it was. An order with no lines counts as all received, because All is true on an
            // empty list.
            var someItemsReceived = purchaseOrder.Items.Any(x => x.QuantityReceived > 0 && x.QuantityRemaining > 0);

            if (allItemsReceived)
            {
                purchaseOrder.Status = PurchaseOrderStatus.Completed;
                purchaseOrder.ActualDeliveryDate = DateTime.UtcNow;
            }
            else if (someItemsReceived)
            {
                purchaseOrder.Status = PurchaseOrderStatus.PartiallyReceived;
            }

            // The modification time is set even when no entry matched any line.
            purchaseOrder.ModifiedOnUtc = DateTime.UtcNow;
        }

        await Task.CompletedTask;
        return purchaseOrder;
    }

    /// <summary>
    /// Returns one entry with generated Ids, so TotalCount is 1.
    /// </summary>
    public async Task<(List<PurchaseOrderResponse> Items, int TotalCount)> ListPurchaseOrdersAsync(ListPurchaseOrdersRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Listing purchase orders");

        var items = new List<PurchaseOrderResponse>
        {
            new PurchaseOrderResponse
            {
                Id = DbObjectId.NewId(),
                OrderNumber = "PO-20251008-1001",
                SupplierId = DbObjectId.NewId(),
                SupplierName = "Tech Supplies Inc.",
                Status = PurchaseOrderStatus.Confirmed,
                OrderDate = DateTime.UtcNow.AddDays(-5),
                ExpectedDeliveryDate = DateTime.UtcNow.AddDays(10),
                Total = 28000,
                CreatedBy = DbObjectId.NewId(),
                CreatedByName = "John Doe",
                CreatedOnUtc = DateTime.UtcNow.AddDays(-5)
            }
        };

        await Task.CompletedTask;
        return (items, items.Count);
    }

    #endregion
}
