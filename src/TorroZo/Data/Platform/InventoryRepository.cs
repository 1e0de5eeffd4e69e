/*
 * Keeps one inventory item per product and changes its stock through a shared load, change and
 * save path: ChangeAsync fetches the item by product id, applies a change that may refuse, and
 * saves only when the change agreed. Reservations add to ReservedQuantity and to a per-reservation
 * entry in the Reservations map, and releases give back no more than that entry holds. Listing and
 * counting share one Filter, so a page and its total use the same conditions.
 */
using TorroZo.Biz.Inventory;

namespace TorroZo.Data.Platform;

/// <summary>
/// One inventory item per product. A reservation holds stock under its id until it is released.
/// A search matches the product id; a status is "in-stock", "low-stock" or "out-of-stock".
/// </summary>
public interface IInventoryRepository
{
    Task<InventoryItem?> GetByProductIdAsync(string productId);
    Task<List<InventoryItem>> ListAsync(int page = 1, int pageSize = 20, string? search = null, string? warehouseId = null, string? status = null);
    Task<int> CountAsync(string? search, string? warehouseId, string? status);
    Task<InventoryItem> InsertAsync(InventoryItem item);
    Task<bool> AdjustStockAsync(string productId, int quantityChange, string reason);
    Task<bool> ReserveStockAsync(string productId, int quantity, string reservationId);
    Task<bool> ReleaseStockAsync(string productId, int quantity, string reservationId);
}

public class InventoryRepository(PlatformDb db) : PlatformRepository<InventoryItem>(db), IInventoryRepository
{
    /// <summary>
    /// Compares the product id's string form with the given string, so the argument must be written
    /// exactly as ToString renders the id.
    /// </summary>
    public Task<InventoryItem?> GetByProductIdAsync(string productId)
        => Db.GetQuery<InventoryItem>().Where(i => i.ProductId.ToString() == productId).FetchAsync();

    public Task<List<InventoryItem>> ListAsync(int page = 1, int pageSize = 20, string? search = null, string? warehouseId = null, string? status = null)
        => PageAsync(page, pageSize, i => Filter(i, search, warehouseId, status));

    /// <summary>
    /// Uses the same Filter as ListAsync, so the count matches the pages; the long count is cast to
    /// int.
    /// </summary>
    public async Task<int> CountAsync(string? search, string? warehouseId, string? status)
        => (int)await Db.GetQuery<InventoryItem>().Where(i => Filter(i, search, warehouseId, status)).CountAsync();

    public Task<InventoryItem> InsertAsync(InventoryItem item) => CreateAsync(item);

    /// <summary>
    /// The change is added as given, so a negative value lowers Quantity; the item is saved
    /// whenever it exists.
    /// </summary>
    public Task<bool> AdjustStockAsync(string productId, int quantityChange, string reason)
        => ChangeAsync(productId, item => item.Quantity += quantityChange);

    /// <summary>False when the product has no item or too little available stock.</summary>
    public Task<bool> ReserveStockAsync(string productId, int quantity, string reservationId)
        => ChangeAsync(productId, item =>
        {
            // Checks the requested amount against AvailableQuantity as the item computes it; a
            // request larger than that is refused whole, with no partial reservation.
            if (item.AvailableQuantity < quantity)
                return false;
            item.ReservedQuantity += quantity;
            // Adds to whatever this reservation id already holds, so reserving 3 and then 2 under
            // one id leaves 5 in its entry.
            item.Reservations[reservationId] = item.Reservations.GetValueOrDefault(reservationId) + quantity;
            return true;
        });

    /// <summary>Releases up to what the reservation holds; false when it holds nothing.</summary>
    public Task<bool> ReleaseStockAsync(string productId, int quantity, string reservationId)
        => ChangeAsync(productId, item =>
        {
            // A reservation id with no entry reads as 0 and returns false without saving.
            var held = item.Reservations.GetValueOrDefault(reservationId);
            if (held <= 0)
                return false;
            // Caps the release at what the reservation holds: held 5 and asked 8 releases 5 and
            // removes the entry; held 5 and asked 2 releases 2 and leaves 3.
            var released = Math.Min(held, quantity);
            item.ReservedQuantity -= released;
            if (held == released)
                item.Reservations.Remove(reservationId);
            else
                item.Reservations[reservationId] = held - released;
            return true;
        });

    /// <summary>
    /// The &amp;&amp; chain short-circuits, so UpdateAsync runs only after the item was found and
    /// the change agreed; otherwise false comes back with nothing saved.
    /// </summary>
    private async Task<bool> ChangeAsync(string productId, Func<InventoryItem, bool> change)
    {
        var item = await GetByProductIdAsync(productId);
        return item != null && change(item) && await UpdateAsync(item);
    }

    /// <summary>
    /// Wraps a change that cannot refuse so it fits the refusable form, always reporting success.
    /// </summary>
    private Task<bool> ChangeAsync(string productId, Action<InventoryItem> change)
        => ChangeAsync(productId, item => { change(item); return true; });

    /// <summary>
    /// Search is tested against the product id's string form. An unrecognised status string matches
    /// nothing, and in-stock keeps low-stock items because it excludes only out-of-stock ones.
    /// </summary>
    private static bool Filter(InventoryItem item, string? search, string? warehouseId, string? status)
        => Matches(search, item.ProductId.ToString())
           && (warehouseId == null || item.WarehouseId == warehouseId)
           && status switch
           {
               null => true,
               "out-of-stock" => item.IsOutOfStock,
               "low-stock" => item.IsLowStock,
               "in-stock" => !item.IsOutOfStock,
               _ => false
           };
}
