/*
 * Tests product feed channel billing and the platform taxonomy service. The billing test sets up a
 * channel with a monthly base rate of 10 that covers one product, plus 0.5 for each further
 * product. It adds five products in mixed statuses and tracks usage events against the channel. It
 * then checks the current period, the usage summary, the billing history and the billing
 * calculation. The taxonomy tests read category data shipped for each feed type, and search it,
 * walk its hierarchy and check its cache status.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Data.Platform.ProductFeeds;
using TorroZo.Services.Platform.ProductFeeds;
using TorroZo.Services.Platform.ProductFeeds.Taxonomy;

namespace Platform.Tests;

public class ProductFeedsTests
{
    [Fact]
    public async Task Channel_usage_is_tracked_and_billed_as_base_rate_plus_published_overage()
    {
        var services = PlatformTestHost.Start();
        var channel = await services.GetRequiredService<ProductFeedRepository>().CreateAsync(new ProductFeed
        {
            BillingConfig = new ProductFeedBillingConfig { MonthlyBaseRate = 10m, IncludedProductsInBaseRate = 1, PerProductRate = 0.5m }
        });
        var products = services.GetRequiredService<ProductFeedProductRepository>();
        // Three products are Published, one Pending and one Removed. Only the Published ones are
        // counted for billing.
        foreach (var status in new[] { ProductFeedProductStatus.Published, ProductFeedProductStatus.Published,
                     ProductFeedProductStatus.Published, ProductFeedProductStatus.Pending, ProductFeedProductStatus.Removed })
            await products.CreateAsync(new ProductFeedProduct { ChannelId = channel.Id, Status = status });
        var billing = services.GetRequiredService<IProductFeedBillingService>();

        await billing.TrackUsageAsync(channel.Id, ProductFeedUsageAction.ProductPublished, DbObjectId.NewId());
        await billing.TrackUsageAsync(channel.Id, ProductFeedUsageAction.ProductPublished, DbObjectId.NewId());
        await billing.TrackUsageAsync(channel.Id, ProductFeedUsageAction.PriceUpdated, DbObjectId.NewId());

        var period = await billing.GetCurrentBillingPeriodAsync(channel.Id);
        // Three published products minus the one included gives 2 billable. 2 × 0.5 = 1, and 10 +
        // 1 = 11.
        Assert.Equal((3, 2, 1m, 11m), (period.ProductCount, period.BillableProducts, period.ProductUsageCharge, period.FinalAmount));
        // The current period starts at midnight on the first day of the current UTC month.
        Assert.Equal(new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1), period.PeriodStart);
        var usage = await billing.GetUsageTrackingAsync(channel.Id, DateTime.UtcNow);
        // Total counts all 5 products and Active counts the 3 published. The two ProductPublished
        // events give 2 synced, and the PriceUpdated event appears under "price_update".
        Assert.Equal((5, 3, 2, 1, 11m), (usage.TotalProducts, usage.ActiveProducts, usage.ProductsSynced,
            usage.UsageByOperation["price_update"], usage.EstimatedCharges));
        var history = await billing.GetBillingHistoryAsync(channel.Id);
        // The history has thirteen entries. The last is the current, active period and the one
        // before it is completed.
        Assert.Equal(13, history.Count);
        Assert.Equal((true, ProductFeedBillingPeriodStatus.Active), (history[^1].IsCurrent, history[^1].Status));
        Assert.Equal((false, ProductFeedBillingPeriodStatus.Completed), (history[^2].IsCurrent, history[^2].Status));

        await billing.CalculateBillingAsync(channel.Id, DateTime.UtcNow);
        // Calculating billing stamps the channel's last calculation time.
        Assert.NotNull((await services.GetRequiredService<IProductFeedRepository>().GetByIdAsync(channel.Id))!.LastBillingCalculationUtc);
        // An unknown channel makes the calculation throw, while its history query just returns
        // empty.
        await Assert.ThrowsAsync<ArgumentException>(() => billing.CalculateBillingAsync(DbObjectId.NewId(), DateTime.UtcNow));
        Assert.Empty(await billing.GetBillingHistoryAsync(DbObjectId.NewId()));
    }

    [Theory]
    [InlineData(ProductFeedType.GoogleShopping, "2", "Pet Supplies", "Animals & Pet Supplies > Pet Supplies", "1")]
    [InlineData(ProductFeedType.AmazonSponsored, "289814", "Cookware", "Home & Kitchen > Kitchen & Dining > Cookware", "284507")]
    [InlineData(ProductFeedType.FacebookMeta, "3", "Shoes & Footwear", "Clothing & Accessories > Shoes & Footwear", "1")]
    public async Task Platform_taxonomies_load_from_the_shipped_data(ProductFeedType platform, string id, string name, string path, string parent)
    {
        var taxonomies = PlatformTestHost.Start().GetRequiredService<IPlatformTaxonomyService>();

        var category = await taxonomies.GetPlatformCategoryAsync(platform, id);

        // Each row gives the category's name, its full path joined with " > " from the root, and
        // its parent id.
        Assert.Equal((name, path, parent), (category!.CategoryName, category.CategoryPath, category.ParentCategoryId));
        Assert.Equal(name, await taxonomies.GetPlatformCategoryNameAsync(platform, id));
        Assert.Equal(path, await taxonomies.GetPlatformCategoryPathAsync(platform, id));
        // A version other than "Empty" shows the taxonomy was read from the shipped data.
        Assert.NotEqual("Empty", (await taxonomies.GetTaxonomyAsync(platform)).TaxonomyVersion);
    }

    [Fact]
    public async Task Taxonomy_categories_are_searched_and_walked_from_the_roots()
    {
        var taxonomies = PlatformTestHost.Start().GetRequiredService<IPlatformTaxonomyService>();
        const ProductFeedType google = ProductFeedType.GoogleShopping;

        // Search returns matches in a fixed order. The lower-case query with a limit of 2 returns
        // the first two, so search ignores case and the third argument caps the results.
        Assert.Equal(["2", "1", "3237", "4", "5"], (await taxonomies.SearchPlatformCategoriesAsync(google, "Pet")).Select(c => c.CategoryId));
        Assert.Equal(["2", "1"], (await taxonomies.SearchPlatformCategoriesAsync(google, "pet", 2)).Select(c => c.CategoryId));
        Assert.Equal(["Animals & Pet Supplies", "Apparel & Accessories", "Electronics"],
            (await taxonomies.GetRootCategoriesAsync(google)).Select(c => c.CategoryName));
        var children = await taxonomies.GetChildCategoriesAsync(google, "2");
        // The children of category "2" sit at level 3 and are both leaves.
        Assert.Equal([("Cat Supplies", 3, true), ("Dog Supplies", 3, true)], children.Select(c => (c.CategoryName, c.Level, c.IsLeafCategory)));
        Assert.Null(await taxonomies.GetPlatformCategoryAsync(google, "999"));
        // A feed type with no shipped data yields an empty category list and not an error.
        // Refreshing its cache below reports false.
        Assert.Empty((await taxonomies.GetTaxonomyAsync(ProductFeedType.TikTokShop)).Categories);

        var status = await taxonomies.GetCacheStatusAsync(google);
        // Google data: 11 categories under 3 roots.
        Assert.Equal((true, 11, 3, "2021-09-21"), (status.IsCacheLoaded, status.TotalCategories, status.RootCategories, status.TaxonomyVersion));
        Assert.True(await taxonomies.RefreshTaxonomyCacheAsync(google));
        Assert.False(await taxonomies.RefreshTaxonomyCacheAsync(ProductFeedType.TikTokShop));
    }
}
