/*
 * Keeps stock counts for each product, variant and merchant in separate available, reserved and
 * allocated buckets, and writes an operation log entry for every change. A sales order takes
 * quantity from available into reserved when it is reserved. Commit then removes it from reserved,
 * while release returns it to available. Inbound receipts and manual adjustments change only the
 * available count. Every write saves the stock record and then calls the shared logging helper,
 * which clears cached stock queries and creates a numbered log entry. Level queries use the
 * "default" Redis cache provider when one is configured and the repository otherwise.
 */
using TorroZo.Common.Platform.Biz.Inventory;
using TorroZo.Data.Platform.Biz.Inventory;
using TorroZo.Services.Platform.Accounts;
using Microsoft.Extensions.Logging;
using TorroZo.Restme.Utils;

namespace TorroZo.Services.Platform.Biz.Inventory;

public class ProductStockService : IOEliteService
{
    /// <summary>
    /// The cache provider is looked up from this config on every query and every logged operation,
    /// not once here, so a missing provider only turns caching off for that call.
    /// </summary>
    private readonly Common.Platform.Global.PlatformAppConfig _config;
    private readonly ProductStockRepository _repository;
    private readonly ProductStockOperationLogRepository _operationLogRepository;
    private readonly NumberGenerationService _numberService;

    public ProductStockService(
        Common.Platform.Global.PlatformAppConfig platformAppConfig,
        ProductStockRepository productStockRepository,
        ProductStockOperationLogRepository operationLogRepository,
        NumberGenerationService numberGenerationService)
    {
        _config = platformAppConfig;
        _repository = productStockRepository;
        _operationLogRepository = operationLogRepository;
        _numberService = numberGenerationService;
    }

    /// <summary>
    /// Get stock levels for products with optional filtering
    /// </summary>
    public async Task<ProductStockCollection> GetProductStockLevelsAsync(ProductStockQuery query)
    {
        // Validate query
        if (query.ProductId.HasValue && query.ProductId.Value == DbObjectId.Empty)
            throw new ArgumentException("invalid product id", nameof(query.ProductId));

        // A null RedisCache or a null provider both lead to the uncached repository read below.
        var cacheProvider = _config.RedisCache?.GetProvider<TorroZo.Restme.Abstractions.ICacheProvider>("default");
        if (cacheProvider is null)
            return await _repository.GetProductStockLevelsAsync(query);

        // The query object is the cache key and the lambda runs on a miss. Only non-empty results
        // are stored, so a query that matches nothing goes to the repository every time. A null
        // from the lookup becomes an empty collection, so callers never receive null.
        return await cacheProvider.FindmeAsync<ProductStockCollection>(query, false, true, null, async () =>
            {
                var data = await _repository.GetProductStockLevelsAsync(query);
                if (data.Count > 0)
                    await cacheProvider.CachemeAsync(query, data);
                return data;
            }) ??
               new ProductStockCollection();
    }

    /// <summary>
    /// Reserve stock for a sales order
    /// </summary>
    public async Task<bool> ReserveStockAsync(DbObjectId orderId, List<Common.Platform.Biz.Sales.SalesOrderItem> items, DbObjectId merchantId)
    {
        // Each item is saved and logged before the next one is read. If a later item throws for
        // low stock, the earlier items stay reserved and logged because nothing here undoes them.
        foreach (var item in items)
        {
            // An item without a product id changes no stock and writes no log entry.
            if (item.ProductId == null || item.ProductId.Value.IsNullOrEmpty())
                continue;

            // Get current stock
            var stock = await _repository.GetByProductIdAsync(item.ProductId.Value, item.ProductVariantId, merchantId);
            
            // If stock record doesn't exist, create one with 0 quantities
            stock ??=  new ProductStock
            {
                ProductId = item.ProductId.Value,
                ProductVariantId = item.ProductVariantId,
                OwnerMerchantId = merchantId,
                AvailableQuantity = 0,
                ReservedQuantity = 0,
                AllocatedQuantity = 0
            };

            // Check availability
            if (stock.AvailableQuantity < item.Quantity)
            {
                // A record created just above has zero available, so any positive request reaches
                // this throw and the new record is never saved. For example, with 2 available and
                // 5 requested, the message reads "Available: 2, Requested: 5".
                throw new InvalidOperationException($"Insufficient stock for product {item.ProductName ?? item.ProductId.ToString()}. " +
                    $"Available: {stock.AvailableQuantity}, Requested: {item.Quantity}");
            }

            // Reserve the stock
            stock.AvailableQuantity -= item.Quantity;
            // Available plus reserved stays the same: 10 available and 0 reserved, reserving 3,
            // gives 7 and 3.
            stock.ReservedQuantity += item.Quantity;
            await _repository.SaveAsync(stock);

            // Log the operation
            await LogOperationAsync(
                stock.Id,
                StockOperationType.SalesOrderReserve,
                item.Quantity,
                orderId,
                null,
                merchantId);
        }

        // The method only returns true; every failure surfaces as an exception.
        return true;
    }

    /// <summary>
    /// Commit reserved stock when order is fulfilled (shipped/delivered)
    /// </summary>
    public async Task<bool> CommitStockAsync(DbObjectId orderId, List<Common.Platform.Biz.Sales.SalesOrderItem> items, DbObjectId merchantId)
    {
        foreach (var item in items)
        {
            if (item.ProductId == null || item.ProductId.Value.IsNullOrEmpty())
                continue;

            // Unlike release, commit needs an existing record and throws without one.
            var stock = await _repository.GetByProductIdAsync(item.ProductId.Value, item.ProductVariantId, merchantId);
            if (stock == null)
                throw new InvalidOperationException($"Stock record not found for product {item.ProductId}");

            // Move from reserved (quantity was already removed from available during reserve)
            stock.ReservedQuantity -= item.Quantity;
            // Continuing the reserve example, 7 available and 3 reserved, committing 3, gives 7
            // and 0.
            await _repository.SaveAsync(stock);

            // Log the operation
            await LogOperationAsync(
                stock.Id,
                StockOperationType.SalesOrderCommit,
                item.Quantity,
                orderId,
                null,
                merchantId);
        }

        return true;
    }

    /// <summary>
    /// Release reserved stock without committing (e.g., when shipment is cancelled before delivery)
    /// </summary>
    public async Task<bool> ReleaseStockAsync(DbObjectId orderId, List<Common.Platform.Biz.Sales.SalesOrderItem> items, DbObjectId merchantId)
    {
        foreach (var item in items)
        {
            if (item.ProductId == null || item.ProductId.Value.IsNullOrEmpty())
                continue;

            var stock = await _repository.GetByProductIdAsync(item.ProductId.Value, item.ProductVariantId, merchantId);
            // A missing record is skipped silently, and no log entry is written for that item.
            if (stock == null)
                continue;

            // Release back to available
            stock.ReservedQuantity -= item.Quantity;
            // This exactly undoes a reservation: 7 and 3, releasing 3, gives 10 and 0.
            stock.AvailableQuantity += item.Quantity;
            await _repository.SaveAsync(stock);

            // Log the operation
            await LogOperationAsync(
                stock.Id,
                StockOperationType.SalesOrderCancellation,
                item.Quantity,
                orderId,
                null,
                merchantId);
        }

        return true;
    }

    /// <summary>
    /// Add stock (inbound/restock)
    /// </summary>
    public async Task<bool> AddStockAsync(DbObjectId productId, DbObjectId? productVariantId, decimal quantity, DbObjectId merchantId, DbObjectId? locationId = null, string? reason = null)
    {
        // This is the only lookup that passes locationId. The other methods look up by product,
        // variant and merchant alone.
        var stock = await _repository.GetByProductIdAsync(productId, productVariantId, merchantId, locationId);
        
        // A new record starts with the received quantity as available and nothing reserved or
        // allocated.
        if (stock == null)
        {
            // Create new stock record
            stock = new ProductStock
            {
                ProductId = productId,
                ProductVariantId = productVariantId,
                OwnerMerchantId = merchantId,
                LocationId = locationId,
                AvailableQuantity = quantity,
                ReservedQuantity = 0,
                AllocatedQuantity = 0,
                LastRestockDate = DateTime.UtcNow
            };
        }
        else
        {
            stock.AvailableQuantity += quantity;
            stock.LastRestockDate = DateTime.UtcNow;
        }

        // The save happens before the logging call, so the cache entries that the helper clears
        // are dropped after the new level is stored.
        await _repository.SaveAsync(stock);

        // Log the operation
        await LogOperationAsync(
            stock.Id,
            StockOperationType.InventoryReceipt,
            quantity,
            null,
            null,
            merchantId,
            reason);

        return true;
    }

    /// <summary>
    /// Adjust stock (manual adjustment for audits, damages, etc.)
    /// </summary>
    public async Task<bool> AdjustStockAsync(DbObjectId productId, DbObjectId? productVariantId, decimal quantityChange, DbObjectId merchantId, StockOperationType operationType = StockOperationType.AuditAdjustment, string? reason = null)
    {
        // Adjustments never create a record, so an unknown product throws.
        var stock = await _repository.GetByProductIdAsync(productId, productVariantId, merchantId);
        
        if (stock == null)
            throw new InvalidOperationException($"Stock record not found for product {productId}");

        // Apply the adjustment
        stock.AvailableQuantity += quantityChange;
        // quantityChange is signed: -4 applied to 10 leaves 6. The log below records Math.Abs of
        // it, so -4 and +4 both log a volume of 4.
        await _repository.SaveAsync(stock);

        // Log the operation
        await LogOperationAsync(
            stock.Id,
            operationType,
            Math.Abs(quantityChange),
            null,
            null,
            merchantId,
            reason);

        return true;
    }

    /// <summary>
    /// Get stock level for a product
    /// </summary>
    public async Task<ProductStock?> GetStockLevelAsync(DbObjectId productId, DbObjectId? productVariantId, DbObjectId merchantId)
    {
        // This is a direct repository read that skips the cache used by
        // GetProductStockLevelsAsync.
        return await _repository.GetByProductIdAsync(productId, productVariantId, merchantId);
    }

    /// <summary>
    /// Check if sufficient stock is available
    /// </summary>
    public async Task<bool> CheckStockAvailabilityAsync(DbObjectId productId, DbObjectId? productVariantId, decimal requiredQuantity, DbObjectId merchantId)
    {
        var stock = await _repository.GetByProductIdAsync(productId, productVariantId, merchantId);
        if (stock == null)
            return false;

        // Only available counts; reserved stock is ignored. A missing record gives false, and an
        // exact match passes: 5 available and 5 required returns true.
        return stock.AvailableQuantity >= requiredQuantity;
    }

    /// <summary>
    /// Get stock operation history
    /// </summary>
    public async Task<List<ProductStockOperationLog>> GetStockHistoryAsync(DbObjectId productStockId, int skip = 0, int limit = 50)
    {
        // skip and limit pass straight through for paging, so the defaults return the first 50
        // entries.
        return await _operationLogRepository.GetByProductStockIdAsync(productStockId, skip, limit);
    }

    /// <summary>
    /// Private helper to log stock operations
    /// </summary>
    private async Task LogOperationAsync(
        DbObjectId productStockId,
        StockOperationType operationType,
        decimal volume,
        DbObjectId? salesOrderId,
        DbObjectId? shipmentId,
        DbObjectId merchantId,
        string? reason = null)
    {
        // Every stock change comes here after its save: the cached levels (keyed by their query
        // objects) are dropped, so the next read sees the stored levels.
        var cacheProvider = _config.RedisCache?.GetProvider<TorroZo.Restme.Abstractions.ICacheProvider>("default");
        // The wildcard matches every key under the ProductStockQuery type name. Cached results for
        // all products and merchants are dropped, not only the one just changed.
        if (cacheProvider is not null)
            await cacheProvider.RemoveAsync($"{typeof(ProductStockQuery).FullName}:*");

        // One number is generated per logged operation, scoped to the merchant. The merchant id is
        // used only here and is not stored on the entry.
        var operationNumber = await _numberService.GenerateProductStockOperationLogNumberAsync(merchantId);

        // Every caller in this class passes null for shipmentId, so ShipmentId is always empty
        // here.
        var log = new ProductStockOperationLog
        {
            OperationNumber = operationNumber,
            ProductStockId = productStockId,
            SalesOrderId = salesOrderId,
            ShipmentId = shipmentId,
            OperationType = operationType,
            Volume = volume,
            Reason = reason
        };

        await _operationLogRepository.CreateAsync(log);
    }
}
