namespace TorroZo.Biz.Inventory;

/// <summary>A stored inventory item; the cache strategy keys and times it by this type.</summary>
public class InventoryItem : BaseEntity
{
}
