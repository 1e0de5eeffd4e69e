namespace TorroZo.Biz.Products;

/// <summary>A stored product; the cache strategy keys and times it by this type.</summary>
public class Product : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public string? CategoryId { get; set; }

    /// <summary>The list price, used when no price list applies.</summary>
    public decimal Price { get; set; }

    public int StockQuantity { get; set; }
}
