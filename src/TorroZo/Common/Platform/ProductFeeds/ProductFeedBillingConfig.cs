namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A product feed's monthly billing: a base rate covering some products, then a rate per product.</summary>
public class ProductFeedBillingConfig
{
    public decimal MonthlyBaseRate { get; set; }

    public int IncludedProductsInBaseRate { get; set; }

    public decimal PerProductRate { get; set; }
}
