/*
 * Defines the data containers a product recommendation engine works on: candidate products, one
 * customer's purchase history, per-product activity counters and product relationship maps. The
 * types hold data only and contain no logic. Collection properties start empty rather than null,
 * while CustomerHistory and ProductRelationships are nullable and may be absent. Most maps are
 * keyed by DbObjectId, but preferred brands are keyed by strings and product brands are stored as
 * strings.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Common.Platform.Biz.Marketing;

namespace TorroZo.Services.Platform.Biz.Products.Engines;

public class OptimizedRecommendationData
{
    public List<Product> CandidateProducts { get; set; } = [];
    public CustomerPurchaseHistory? CustomerHistory { get; set; }
    /// <summary>
    /// Created with new() so it is never null on a fresh instance, unlike the two nullable
    /// properties beside it.
    /// </summary>
    public ProductPerformanceCollection ProductPerformances { get; set; } = new();
    public ProductRelationships? ProductRelationships { get; set; }
}

public class ProductPurchaseInfo
{
    public DbObjectId ProductId { get; set; }
    public int PurchaseCount { get; set; }
    public DateTime LastPurchaseDate { get; set; }
    public decimal TotalSpent { get; set; }
}

public class CustomerPurchaseHistory
{
    public DbObjectId CustomerId { get; set; }
    public Dictionary<DbObjectId, ProductPurchaseInfo> PurchasedProducts { get; set; } = new();
    public Dictionary<DbObjectId, int> PreferredCategories { get; set; } = new();
    public Dictionary<string, int> PreferredBrands { get; set; } = new();
    public Dictionary<DbObjectId, int> PreferredTags { get; set; } = new();
    public int TotalOrders { get; set; }
    public decimal TotalSpent { get; set; }
}

public class ProductPerformanceInfo
{
    public DbObjectId ProductId { get; set; }
    public int ViewCount { get; set; }
    public int SalesCount { get; set; }
    public int ReviewCount { get; set; }
    public double AverageRating { get; set; }
    public int EnquiryCount { get; set; }
    /// <summary>
    /// Nullable, so a product with no recorded activity has no date rather than a default value.
    /// </summary>
    public DateTime? LastActivityDate { get; set; }
}

public class ProductRelationships
{
    public Dictionary<DbObjectId, List<DbObjectId>> ProductTags { get; set; } = new();
    /// <summary>
    /// Each product maps to a single category id, whereas ProductTags maps each product to a list.
    /// </summary>
    public Dictionary<DbObjectId, DbObjectId> ProductCategories { get; set; } = new();
    public Dictionary<DbObjectId, string> ProductBrands { get; set; } = new();
    public Dictionary<DbObjectId, List<DbObjectId>> CategoryHierarchy { get; set; } = new();
    public Dictionary<DbObjectId, List<DbObjectId>> TagSimilarities { get; set; } = new();
}
