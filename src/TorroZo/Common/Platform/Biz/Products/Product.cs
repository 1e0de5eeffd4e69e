namespace TorroZo.Common.Platform.Biz.Products;

/// <summary>A merchant's catalogue product.</summary>
public class Product : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public DbObjectId OwnerMerchantId { get; set; }

    public string? ShortDescription { get; set; }

    public string? FullDescription { get; set; }

    public ProductType ProductType { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

/// <summary>Which catalogue products to read: a merchant's, whose names hold the keywords, one page of them.</summary>
public class ProductQuery
{
    public DbObjectId OwnerMerchantId { get; set; }

    public string? NameKeywords { get; set; }

    public int PageSize { get; set; } = 20;
}
