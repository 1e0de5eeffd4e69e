namespace TorroZo.Common.Platform.Biz.Inventory;

/// <summary>
/// A merchant's stock of one product (or variant) at one location: what is available, what sales
/// orders hold reserved, and what is allocated.
/// </summary>
public class ProductStock : BaseEntity
{
    public DbObjectId ProductId { get; set; }

    public DbObjectId? ProductVariantId { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public DbObjectId? LocationId { get; set; }

    public decimal AvailableQuantity { get; set; }

    public decimal ReservedQuantity { get; set; }

    public decimal AllocatedQuantity { get; set; }

    public DateTime? LastRestockDate { get; set; }
}

/// <summary>Which stock records to read; an unset field matches every record.</summary>
public class ProductStockQuery
{
    public DbObjectId? ProductId { get; set; }
}

/// <summary>Stock records.</summary>
public class ProductStockCollection : List<ProductStock>
{
}
