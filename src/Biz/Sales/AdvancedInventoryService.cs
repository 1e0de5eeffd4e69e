/*
 * Produces stock adjustment, stock transfer, stock alert, valuation and movement responses for a
 * merchant. Each response is built in memory from values in the request together with fixed
 * literal fields. No entity or inventory store is read or written. The only cross-method call is
 * the status update, which obtains its transfer from the get-by-id method and then changes it. The
 * logger is the only state shared between methods, and no call order is required.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Data.Platform.Entities.Platform;
using TorroZo.Restme.MongoDb;
using Restme.Core;
using Restme.Core.DbObject;

namespace TorroZo.Services.Platform.Biz.Sales;

/// <summary>
/// Example implementation of advanced inventory services
/// These are sample implementations to demonstrate the service patterns
/// </summary>
public class AdvancedInventoryService
{
    /// <summary>
    /// Injected logger; each public method writes one information entry that names the operation
    /// before it builds its result.
    /// </summary>
    private readonly ILogger<AdvancedInventoryService> _logger;

    /// <summary>
    /// Takes the logger as its only dependency, so the service can be created with nothing but a
    /// logging provider.
    /// </summary>
    public AdvancedInventoryService(ILogger<AdvancedInventoryService> logger)
    {
        _logger = logger;
    }

#region STOCK ADJUSTMENTS

    /// <summary>
    /// Builds a single adjustment record from the request. The starting quantity is fixed at 100,
    /// and QuantityAfter is that value plus the signed change, so a change of -5 gives 95 and a
    /// change of 20 gives 120. The new Id is generated here, while AdjustedBy comes from the
    /// caller's userId.
    /// </summary>
    public async Task<StockAdjustmentResponse> CreateStockAdjustmentAsync(
        CreateStockAdjustmentRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        _logger.LogInformation("Creating stock adjustment for product {ProductId}", request.ProductId);

        // The Sku suffix is the current tick count modulo 10000, which always falls in 0..9999, so
        // two calls in the same tick get the same Sku. An empty or null VariantId or LocationId
        // leaves both the id and its display name null.
        var adjustment = new StockAdjustmentResponse
        {
            Id = DbObjectId.NewId(),
            ProductId = new DbObjectId(request.ProductId),
            ProductName = "Sample Product", // Would be fetched from Product entity
            Sku = "SKU-" + (DateTime.UtcNow.Ticks % 10000),
            VariantId = string.IsNullOrEmpty(request.VariantId) ? null : new DbObjectId(request.VariantId),
            VariantName = string.IsNullOrEmpty(request.VariantId) ? null : "Size: L, Color: Blue",
            LocationId = string.IsNullOrEmpty(request.LocationId) ? null : new DbObjectId(request.LocationId),
            LocationName = string.IsNullOrEmpty(request.LocationId) ? null : "Main Warehouse",
            QuantityBefore = 100, // Would be fetched from ProductInventory
            QuantityChange = request.QuantityChange,
            QuantityAfter = 100 + request.QuantityChange,
            Reason = request.Reason,
            ReasonNote = request.ReasonNote,
            ReferenceNumber = request.ReferenceNumber,
            AdjustedBy = userId,
            AdjustedByName = "John Doe", // Would be fetched from User entity
            AdjustedOnUtc = DateTime.UtcNow
        };

        // Awaiting an already completed task lets the method finish synchronously while keeping
        // its asynchronous signature.
        await Task.CompletedTask;
        return adjustment;
    }

    /// <summary>
    /// Returns one fixed adjustment dated a day before the call. The request is not consulted, so
    /// every caller gets the same single row.
    /// </summary>
    public async Task<(List<StockAdjustmentResponse> Items, int Total)> ListStockAdjustmentsAsync(
        ListStockAdjustmentsRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Listing stock adjustments");

        // Sample data
        var items = new List<StockAdjustmentResponse>
        {
            new StockAdjustmentResponse
            {
                Id = DbObjectId.NewId(),
                ProductId = DbObjectId.NewId(),
                ProductName = "Laptop",
                Sku = "LAPTOP-001",
                QuantityBefore = 100,
                QuantityChange = -5,
                QuantityAfter = 95,
                Reason = StockAdjustmentReason.Damage,
                AdjustedBy = DbObjectId.NewId(),
                AdjustedByName = "System",
                AdjustedOnUtc = DateTime.UtcNow.AddDays(-1)
            }
        };

        await Task.CompletedTask;
        // Total is the count of the returned list, not a separate count of all matching records,
        // so here it is always 1.
        return (items, items.Count);
    }

#endregion

#region STOCK TRANSFERS

    /// <summary>
    /// Creates a transfer from the request's product, locations, quantity, notes and reference.
    /// Every new transfer starts in Pending, with no shipped or received time.
    /// </summary>
    public async Task<StockTransferResponse> CreateStockTransferAsync(
        CreateStockTransferRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        _logger.LogInformation("Creating stock transfer for product {ProductId}", request.ProductId);

        // The transfer number is the prefix followed by a GUID in "N" format, which is 32 hex
        // digits with no hyphens. It is therefore unique per call, unlike the tick-based Sku.
        var transfer = new StockTransferResponse
        {
            Id = DbObjectId.NewId(),
            TransferNumber = $"TRF-{Guid.NewGuid():N}",
            ProductId = new DbObjectId(request.ProductId),
            ProductName = "Sample Product",
            Sku = "SKU-" + (DateTime.UtcNow.Ticks % 10000),
            VariantId = string.IsNullOrEmpty(request.VariantId) ? null : new DbObjectId(request.VariantId),
            VariantName = string.IsNullOrEmpty(request.VariantId) ? null : "Size: L",
            FromLocationId = new DbObjectId(request.FromLocationId),
            FromLocationName = "Warehouse A",
            ToLocationId = new DbObjectId(request.ToLocationId),
            ToLocationName = "Warehouse B",
            Quantity = request.Quantity,
            Status = StockTransferStatus.Pending,
            Notes = request.Notes,
            ReferenceNumber = request.ReferenceNumber,
            CreatedBy = userId,
            CreatedByName = "John Doe",
            CreatedOnUtc = DateTime.UtcNow
        };

        await Task.CompletedTask;
        return transfer;
    }

    /// <summary>
    /// Always returns a transfer, never null, whose Id is built from the given id. It is fixed as
    /// InTransit, shipped two hours before the call, with no received time. Its number embeds the
    /// current UTC date as yyyyMMdd, so the same id gives a different number on another day.
    /// </summary>
    public async Task<StockTransferResponse?> GetStockTransferByIdAsync(string id, DbObjectId merchantId)
    {
        _logger.LogInformation("Getting stock transfer {TransferId}", id);

        // Would fetch from database
        var transfer = new StockTransferResponse
        {
            Id = new DbObjectId(id),
            TransferNumber = $"TRF-{DateTime.UtcNow:yyyyMMdd}-1234",
            ProductId = DbObjectId.NewId(),
            ProductName = "Laptop",
            Sku = "LAPTOP-001",
            FromLocationId = DbObjectId.NewId(),
            FromLocationName = "Warehouse A",
            ToLocationId = DbObjectId.NewId(),
            ToLocationName = "Warehouse B",
            Quantity = 10,
            Status = StockTransferStatus.InTransit,
            ShippedOnUtc = DateTime.UtcNow.AddHours(-2),
            CreatedBy = DbObjectId.NewId(),
            CreatedByName = "John Doe",
            CreatedOnUtc = DateTime.UtcNow.AddHours(-3)
        };

        await Task.CompletedTask;
        return transfer;
    }

    /// <summary>
    /// Fetches through GetStockTransferByIdAsync, then applies the requested status and notes to
    /// that object. Any status value in the request is accepted as is.
    /// </summary>
    public async Task<StockTransferResponse?> UpdateStockTransferStatusAsync(
        string id,
        UpdateStockTransferStatusRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        _logger.LogInformation("Updating stock transfer {TransferId} status to {Status}", id, request.Status);

        // Would update in database
        var transfer = await GetStockTransferByIdAsync(id, merchantId);
        // The null check covers a lookup miss, in which case null is returned with no changes
        // made.
        if (transfer != null)
        {
            transfer.Status = request.Status;
            // Notes is replaced outright, so a request with null Notes clears the existing notes.
            transfer.Notes = request.Notes;

            // ShippedOnUtc is stamped only once. The fetched transfer already carries a shipped
            // time, so a request for InTransit keeps that earlier time.
            if (request.Status == StockTransferStatus.InTransit && !transfer.ShippedOnUtc.HasValue)
            {
                transfer.ShippedOnUtc = DateTime.UtcNow;
            }

            // The fetched transfer has no received time, so moving it to Completed stamps
            // ReceivedOnUtc with the current time. Moving it to any other status leaves
            // ReceivedOnUtc empty.
            if (request.Status == StockTransferStatus.Completed && !transfer.ReceivedOnUtc.HasValue)
            {
                transfer.ReceivedOnUtc = DateTime.UtcNow;
            }
        }

        await Task.CompletedTask;
        return transfer;
    }

    /// <summary>
    /// Returns one fixed in-transit transfer regardless of the request's filters, with Total equal
    /// to the list length.
    /// </summary>
    public async Task<(List<StockTransferResponse> Items, int Total)> ListStockTransfersAsync(
        ListStockTransfersRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Listing stock transfers");

        var items = new List<StockTransferResponse>
        {
            new StockTransferResponse
            {
                Id = DbObjectId.NewId(),
                TransferNumber = $"TRF-20251008-1001",
                ProductId = DbObjectId.NewId(),
                ProductName = "Laptop",
                Sku = "LAPTOP-001",
                FromLocationId = DbObjectId.NewId(),
                FromLocationName = "Warehouse A",
                ToLocationId = DbObjectId.NewId(),
                ToLocationName = "Warehouse B",
                Quantity = 10,
                Status = StockTransferStatus.InTransit,
                ShippedOnUtc = DateTime.UtcNow.AddHours(-2),
                CreatedBy = DbObjectId.NewId(),
                CreatedByName = "John Doe",
                CreatedOnUtc = DateTime.UtcNow.AddHours(-3)
            }
        };

        await Task.CompletedTask;
        return (items, items.Count);
    }

#endregion

#region INVENTORY ALERTS & TRACKING

    /// <summary>
    /// Returns two fixed alerts that show the alert types the code defines.
    /// </summary>
    public async Task<(List<StockAlertResponse> Items, int Total)> GetStockAlertsAsync(
        ListStockAlertsRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Getting stock alerts");

        // Would query ProductInventory records where quantity <= ReorderPoint
        var items = new List<StockAlertResponse>
        {
            new StockAlertResponse
            {
                // The first alert has a quantity of 5, which is at or under its reorder point of
                // 10, so it is BelowReorderPoint. The second has a quantity of 0, so it is
                // OutOfStock, even though it is also under its reorder point of 20.
                ProductId = DbObjectId.NewId(),
                ProductName = "Laptop",
                Sku = "LAPTOP-001",
                LocationId = DbObjectId.NewId(),
                LocationName = "Main Warehouse",
                CurrentQuantity = 5,
                ReorderPoint = 10,
                AlertType = StockAlertType.BelowReorderPoint,
                AlertMessage = "Stock level is below reorder point",
                CheckedOnUtc = DateTime.UtcNow
            },
            new StockAlertResponse
            {
                ProductId = DbObjectId.NewId(),
                ProductName = "Mouse",
                Sku = "MOUSE-001",
                LocationId = DbObjectId.NewId(),
                LocationName = "Main Warehouse",
                CurrentQuantity = 0,
                ReorderPoint = 20,
                AlertType = StockAlertType.OutOfStock,
                AlertMessage = "Product is out of stock",
                CheckedOnUtc = DateTime.UtcNow
            }
        };

        await Task.CompletedTask;
        return (items, items.Count);
    }

    /// <summary>
    /// Returns two product valuations. A LocationId in the request only stamps that id and a
    /// location name onto both rows, and it does not change which rows are returned.
    /// </summary>
    public async Task<List<InventoryValuationResponse>> GetInventoryValuationAsync(
        InventoryValuationRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Getting inventory valuation report");

        var items = new List<InventoryValuationResponse>
        {
            new InventoryValuationResponse
            {
                // TotalValue agrees with QuantityOnHand times UnitCost: 100 × 500.00 = 50000.00
                // here, and 500 × 15.00 = 7500.00 in the next row.
                ProductId = DbObjectId.NewId(),
                ProductName = "Laptop",
                Sku = "LAPTOP-001",
                QuantityOnHand = 100,
                UnitCost = 500.00m,
                TotalValue = 50000.00m,
                LocationId = string.IsNullOrEmpty(request.LocationId) ? null : new DbObjectId(request.LocationId),
                LocationName = string.IsNullOrEmpty(request.LocationId) ? null : "Main Warehouse"
            },
            new InventoryValuationResponse
            {
                ProductId = DbObjectId.NewId(),
                ProductName = "Mouse",
                Sku = "MOUSE-001",
                QuantityOnHand = 500,
                UnitCost = 15.00m,
                TotalValue = 7500.00m,
                LocationId = string.IsNullOrEmpty(request.LocationId) ? null : new DbObjectId(request.LocationId),
                LocationName = string.IsNullOrEmpty(request.LocationId) ? null : "Main Warehouse"
            }
        };

        await Task.CompletedTask;
        return items;
    }

    /// <summary>
    /// The start and end dates from the request appear only in the log entry. The returned row is
    /// the same for any period.
    /// </summary>
    public async Task<List<StockMovementReportResponse>> GetStockMovementReportAsync(
        StockMovementReportRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Getting stock movement report from {StartDate} to {EndDate}", 
            request.StartDate, request.EndDate);

        var items = new List<StockMovementReportResponse>
        {
            new StockMovementReportResponse
            {
                // The closing stock equals the opening stock plus received, minus sold, plus
                // returned, adjusted and transferred, with the last two signed: 100 + 50 − 30 + 2
                // − 5 − 10 = 107.
                ProductId = DbObjectId.NewId(),
                ProductName = "Laptop",
                Sku = "LAPTOP-001",
                OpeningStock = 100,
                Received = 50,
                Sold = 30,
                Returned = 2,
                Adjusted = -5,
                Transferred = -10,
                ClosingStock = 107
            }
        };

        // Unlike the list methods, the report methods return a plain list with no total count.
        await Task.CompletedTask;
        return items;
    }

#endregion
}
