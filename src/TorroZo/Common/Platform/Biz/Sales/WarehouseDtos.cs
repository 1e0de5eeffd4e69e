/*
 * Request and response shapes for warehouses and their bin locations, with no logic of their own.
 * Create requests carry full values and update requests hold only nullable fields. Responses add
 * the id, timestamps and figures such as counts, value and fill level. A location belongs to a
 * warehouse through WarehouseId, which is sent as a string when creating and returned as a
 * DbObjectId.
 */
namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>What a warehouse location is used for.</summary>
public enum LocationType
{
    Storage,
    Receiving,
    Picking,
    Shipping
}

/// <summary>A warehouse to create.</summary>
public class CreateWarehouseRequest
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Description { get; set; }
    public AddressInfo? Address { get; set; }
    public ContactInfo? Contact { get; set; }
    /// <summary>
    /// Unset booleans are false, so a request that omits IsActive or IsPrimary asks for an
    /// inactive, non-primary warehouse.
    /// </summary>
    public bool IsActive { get; set; }
    public bool IsPrimary { get; set; }
}

/// <summary>The warehouse fields to change; null leaves a field as it is.</summary>
public class UpdateWarehouseRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public AddressInfo? Address { get; set; }
    public ContactInfo? Contact { get; set; }
    public bool? IsActive { get; set; }
    public bool? IsPrimary { get; set; }
}

/// <summary>A warehouse and what it holds.</summary>
public class WarehouseResponse
{
    public DbObjectId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Description { get; set; }
    public AddressInfo? Address { get; set; }
    public ContactInfo? Contact { get; set; }
    public bool IsActive { get; set; }
    public bool IsPrimary { get; set; }
    /// <summary>
    /// Counts and inventory value exist only on the response; no request here can set them.
    /// </summary>
    public int TotalLocations { get; set; }
    public int TotalProducts { get; set; }
    public decimal TotalInventoryValue { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? ModifiedOnUtc { get; set; }
}

/// <summary>Which warehouses to list.</summary>
public class ListWarehousesRequest
{
}

/// <summary>A bin location to create in a warehouse.</summary>
public class CreateLocationRequest
{
    public string WarehouseId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// An unset Type is Storage, because enums default to zero and Storage is the first value.
    /// </summary>
    public LocationType Type { get; set; }
    /// <summary>
    /// Aisle, Rack, Shelf and Bin are optional text parts of the position, set apart from Code.
    /// </summary>
    public string? Aisle { get; set; }
    public string? Rack { get; set; }
    public string? Shelf { get; set; }
    public string? Bin { get; set; }
    public int? Capacity { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>The location fields to change; null leaves a field as it is.</summary>
public class UpdateLocationRequest
{
    public string? Name { get; set; }
    public LocationType? Type { get; set; }
    public string? Aisle { get; set; }
    public string? Rack { get; set; }
    public string? Shelf { get; set; }
    public string? Bin { get; set; }
    /// <summary>
    /// Capacity is nullable here as it is in create, so null means "leave unchanged" and cannot be
    /// used to clear a capacity.
    /// </summary>
    public int? Capacity { get; set; }
    public bool? IsActive { get; set; }
}

/// <summary>A bin location and how full it is.</summary>
public class LocationResponse
{
    public DbObjectId Id { get; set; }
    public DbObjectId WarehouseId { get; set; }
    /// <summary>
    /// WarehouseName travels beside WarehouseId, so a location can be shown without looking up its
    /// warehouse.
    /// </summary>
    public string WarehouseName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public LocationType Type { get; set; }
    public string? Aisle { get; set; }
    public string? Rack { get; set; }
    public string? Shelf { get; set; }
    public string? Bin { get; set; }
    public int? Capacity { get; set; }
    public int CurrentQuantity { get; set; }
    /// <summary>
    /// This is held as a whole number, so the response cannot show a fraction of a percent.
    /// </summary>
    public int UtilizationPercentage { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? ModifiedOnUtc { get; set; }
}

/// <summary>Which locations to list.</summary>
public class ListLocationsRequest
{
}
