using TorroZo.Biz.Inventory;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Inventory;

/// <summary>
/// Inventory service for business logic operations
/// </summary>
public class InventoryService : IScopedService, IOEliteService
{
    /// <summary>
    /// Stock rules live here: quantities may not go negative, and reservations need enough
    /// available stock.
    /// </summary>
    private readonly IInventoryRepository _repository;

    /// <summary>
    /// Initializes a new instance of InventoryService
    /// </summary>
    /// <param name="repository">The inventory repository</param>
    public InventoryService(IInventoryRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Gets an inventory item by product ID
    /// </summary>
    /// <param name="productId">The product ID</param>
    /// <returns>The inventory item or null if not found</returns>
    public async Task<InventoryItem?> GetByProductIdAsync(string productId)
    {
        return await _repository.GetByProductIdAsync(productId);
    }

    /// <summary>
    /// Lists inventory items with pagination
    /// </summary>
    /// <param name="page">Page number (1-based)</param>
    /// <param name="pageSize">Number of items per page</param>
    /// <param name="search">Optional search term for product name</param>
    /// <param name="warehouseId">Optional warehouse ID filter</param>
    /// <param name="status">Optional status filter (InStock, LowStock, OutOfStock)</param>
    /// <returns>List of inventory items</returns>
    public async Task<List<InventoryItem>> ListAsync(
        int page = 1,
        int pageSize = 20,
        string? search = null,
        string? warehouseId = null,
        string? status = null)
    {
        return await _repository.ListAsync(page, pageSize, search, warehouseId, status);
    }

    /// <summary>
    /// Counts inventory items matching filters (for pagination)
    /// </summary>
    /// <param name="search">Optional search term for product name</param>
    /// <param name="warehouseId">Optional warehouse ID filter</param>
    /// <param name="status">Optional status filter</param>
    /// <returns>Count of matching items</returns>
    public async Task<int> CountAsync(
        string? search = null,
        string? warehouseId = null,
        string? status = null)
    {
        return await _repository.CountAsync(search, warehouseId, status);
    }

    /// <summary>
    /// Adjusts the stock quantity for a product
    /// Creates inventory record if it doesn't exist
    /// </summary>
    /// <param name="productId">The product ID</param>
    /// <param name="quantityChange">The change in quantity (positive or negative)</param>
    /// <param name="reason">Reason for the adjustment</param>
    /// <returns>The updated inventory item</returns>
    public async Task<InventoryItem> AdjustStockAsync(string productId, int quantityChange, string reason)
    {
        if (string.IsNullOrWhiteSpace(productId))
            throw new ArgumentException("Product ID is required", nameof(productId));

        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Reason is required", nameof(reason));

        // Get existing inventory item
        var inventory = await _repository.GetByProductIdAsync(productId);

        // If inventory doesn't exist, create it
        if (inventory == null)
        {
            // A first adjustment creates the record with the change as its starting quantity. A
            // negative first change would leave negative stock, so it is refused.
            if (quantityChange < 0)
                throw new InvalidOperationException($"Insufficient stock. Current: 0, Requested change: {quantityChange}");

            var newInventoryItem = new InventoryItem
            {
                ProductId = new DbObjectId(productId),
                Quantity = quantityChange,
                ReservedQuantity = 0,
                ReorderPoint = 10 // Default reorder point
            };

            // The reason is not recorded when the record is first created.
            return await _repository.InsertAsync(newInventoryItem);
        }

        // Validate that resulting quantity won't be negative
        if (inventory.Quantity + quantityChange < 0)
            throw new InvalidOperationException($"Insufficient stock. Current: {inventory.Quantity}, Requested change: {quantityChange}");

        // Adjust the stock
        await _repository.AdjustStockAsync(productId, quantityChange, reason);

        // Return updated inventory
        return await _repository.GetByProductIdAsync(productId);
    }

    /// <summary>
    /// Reserves stock for a pending order
    /// Moves quantity from Quantity to ReservedQuantity
    /// </summary>
    /// <param name="productId">The product ID</param>
    /// <param name="quantity">The quantity to reserve</param>
    /// <param name="reservationId">Reservation ID for tracking (e.g., order ID)</param>
    /// <returns>True if reservation was successful</returns>
    public async Task<bool> ReserveStockAsync(string productId, int quantity, string reservationId)
    {
        if (string.IsNullOrWhiteSpace(productId))
            throw new ArgumentException("Product ID is required", nameof(productId));

        if (quantity <= 0)
            throw new ArgumentException("Reservation quantity must be positive", nameof(quantity));

        // Get existing inventory item
        var inventory = await _repository.GetByProductIdAsync(productId);
        if (inventory == null)
            throw new InvalidOperationException($"No inventory record found for product: {productId}");

        // Check if sufficient stock available
        if (inventory.AvailableQuantity < quantity)
            throw new InvalidOperationException($"Insufficient available stock. Available: {inventory.AvailableQuantity}, Requested: {quantity}");

        // AvailableQuantity is what reservations draw from; the check above is repeated here only
        // if the repository enforces it atomically.
        return await _repository.ReserveStockAsync(productId, quantity, reservationId);
    }

    /// <summary>
    /// Releases previously reserved stock back to available inventory
    /// Moves quantity from ReservedQuantity back to Quantity
    /// </summary>
    /// <param name="productId">The product ID</param>
    /// <param name="quantity">The quantity to release</param>
    /// <param name="reservationId">Reservation ID to verify release is valid</param>
    /// <returns>True if release was successful</returns>
    public async Task<bool> ReleaseStockAsync(string productId, int quantity, string reservationId)
    {
        if (string.IsNullOrWhiteSpace(productId))
            throw new ArgumentException("Product ID is required", nameof(productId));

        if (quantity <= 0)
            throw new ArgumentException("Release quantity must be positive", nameof(quantity));

        // Unlike reserve, there is no lookup first, so a missing record or an unknown reservation
        // is reported only through the repository's result.
        return await _repository.ReleaseStockAsync(productId, quantity, reservationId);
    }

    /// <summary>
    /// Gets inventory items with low or out of stock status
    /// </summary>
    /// <returns>List of low stock and out of stock items</returns>
    public async Task<List<InventoryItem>> GetLowStockItemsAsync()
    {
        // Items are examined 1000 at a time until every page has been read.
        var result = new List<InventoryItem>();
        var page = 1;
        while (true)
        {
            var items = await _repository.ListAsync(page: page, pageSize: 1000, status: null);
            result.AddRange(items.Where(i => i.IsLowStock || i.IsOutOfStock));
            if (items.Count < 1000)
                break;
            page++;
        }
        return result;
    }
}
