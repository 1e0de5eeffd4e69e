namespace TorroZo.Biz.Inventory;

/// <summary>A stored inventory item; the cache strategy keys and times it by this type.</summary>
public class InventoryItem : BaseEntity
{
    public DbObjectId ProductId { get; set; }

    public string? WarehouseId { get; set; }

    public int Quantity { get; set; }

    public int ReservedQuantity { get; set; }

    public int ReorderPoint { get; set; }

    /// <summary>The quantity held by each open reservation, by reservation id.</summary>
    public Dictionary<string, int> Reservations { get; set; } = [];

    public int AvailableQuantity => Quantity - ReservedQuantity;

    public bool IsOutOfStock => AvailableQuantity <= 0;

    public bool IsLowStock => !IsOutOfStock && AvailableQuantity <= ReorderPoint;
}
