/*
 * Drives SearchService through a fresh test host in each test, with a new merchant id per test.
 * Suggestion lookup is checked to merge curated suggestions, tracked queries and product names for
 * that merchant, in that order. Tracked searches and clicks are checked to feed the recent,
 * trending and analytics views. Curated suggestions are checked to be validated, paged, deleted
 * only by their owner and generated from the catalogue.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Common.Platform.Biz.Search;
using TorroZo.Data.Platform.Biz.Products;
using TorroZo.Services.Platform.Biz.Search;

namespace Platform.Tests;

public class SearchTests
{
    [Fact]
    public async Task Suggestions_come_from_stored_suggestions_then_popular_queries_then_product_names()
    {
        var services = PlatformTestHost.Start();
        var search = services.GetRequiredService<SearchService>();
        var merchant = DbObjectId.NewId();
        // The two active curated suggestions differ only in Priority, and the expected order below
        // puts "red dress" (9) ahead of "red boots" (1).
        await search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = merchant, Suggestion = "red boots", IsActive = true, Priority = 1 });
        await search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = merchant, Suggestion = "red dress", IsActive = true, Priority = 9 });
        // Inactive, so "red hat" must never appear even though it matches the prefix.
        await search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = merchant, Suggestion = "red hat", IsActive = false });
        // Two spellings of one query differing in case and a trailing space; the expected list
        // holds a single lower-case "red scarf", so tracked queries are merged after normalising.
        await search.TrackSearchAsync("Red Scarf", merchant, null, 3);
        await search.TrackSearchAsync("red scarf ", merchant, null, 3);
        // Already a curated suggestion, so it must not show up a second time from the tracked
        // queries.
        await search.TrackSearchAsync("red boots", merchant, null, 1);
        var products = services.GetRequiredService<ProductRepository>();
        await products.CreateAsync(new Product { OwnerMerchantId = merchant, Name = "Red Socks" });
        // Belongs to another merchant, so "Red Cap" is expected to be left out.
        await products.CreateAsync(new Product { OwnerMerchantId = DbObjectId.NewId(), Name = "Red Cap" });

        // The prefix "Red" matches regardless of case: curated by priority, then tracked queries,
        // then product names, with product names keeping their stored casing.
        Assert.Equal(["red dress", "red boots", "red scarf", "Red Socks"], await search.GetSearchSuggestionsAsync("Red", merchant));
        // A limit of 2 cuts the merged list after the curated entries.
        Assert.Equal(["red dress", "red boots"], await search.GetSearchSuggestionsAsync("red", merchant, 2));
        // A one-letter prefix gives no suggestions at all, even though every stored entry starts
        // with "r".
        Assert.Empty(await search.GetSearchSuggestionsAsync("r", merchant));
    }

    [Fact]
    public async Task Searches_and_clicks_are_tracked_and_give_recent_trending_and_popular_queries()
    {
        var services = PlatformTestHost.Start();
        var search = services.GetRequiredService<SearchService>();
        var merchant = DbObjectId.NewId();
        var customer = DbObjectId.NewId();
        // Only this call passes an IP address, so only the returned record is checked for its
        // hash.
        var first = await search.TrackSearchAsync("boots", merchant, customer, 4, ipAddress: "127.0.0.1");
        await search.TrackSearchAsync("hats", merchant, customer, 0);
        // Anonymous search: it counts towards trending and popularity but not towards the
        // customer's recent searches.
        await search.TrackSearchAsync("boots", merchant, null, 4);

        // The stored value is a 44-character hash, not the nine-character address that was passed
        // in.
        Assert.Equal(44, first.IpAddressHash!.Length);
        Assert.True(await search.TrackSearchClickAsync(first.Id, DbObjectId.NewId()));
        // An unknown search id yields false rather than an exception.
        Assert.False(await search.TrackSearchClickAsync(DbObjectId.NewId(), null));
        // Newest first, and only the customer's own searches: "hats" came after "boots".
        Assert.Equal(["hats", "boots"], await search.GetCustomerRecentSearchesAsync(customer, merchant));

        await search.UpdateTrendingSearchesAsync(merchant);
        var trending = await search.GetTrendingSearchesAsync(merchant);
        // "boots" has 2 searches (one by the customer, one anonymous) and "hats" 1, so "boots"
        // leads and has the higher score.
        Assert.Equal([("boots", 2), ("hats", 1)], trending.Select(t => (t.Query, t.SearchCount)));
        Assert.True(trending[0].TrendingScore > trending[1].TrendingScore);
        Assert.Equal([("boots", 2), ("hats", 1)], (await search.GetSearchAnalyticsAsync(merchant)).PopularQueries.Select(q => (q.Query, q.Count)));
    }

    [Fact]
    public async Task Curated_suggestions_are_upserted_paged_deleted_and_generated_from_the_catalogue()
    {
        var services = PlatformTestHost.Start();
        var search = services.GetRequiredService<SearchService>();
        var merchant = DbObjectId.NewId();
        var products = services.GetRequiredService<ProductRepository>();
        await products.CreateAsync(new Product { OwnerMerchantId = merchant, Name = "Kettle" });
        await products.CreateAsync(new Product { OwnerMerchantId = merchant, Name = "Toaster" });
        // Priority 9 puts this entry first when the merchant's suggestions are paged.
        var curated = await search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = merchant, Suggestion = "breakfast", Priority = 9, IsActive = true });

        // A suggestion of only whitespace is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = merchant, Suggestion = " " }));
        // A suggestion without an owning merchant is rejected.
        await Assert.ThrowsAsync<ArgumentException>(() => search.UpsertSuggestionAsync(new SearchSuggestion { Suggestion = "x" }));
        // One suggestion per product: Kettle and Toaster.
        Assert.Equal(2, await search.GenerateSuggestionsFromCatalogAsync(merchant));
        // A second run reports 2 again, yet the total below stays 3, so regeneration adds no
        // duplicates.
        Assert.Equal(2, await search.GenerateSuggestionsFromCatalogAsync(merchant));

        var (page, total) = await search.GetSuggestionsByMerchantAsync(merchant, page: 1, limit: 2);
        // Three in total (breakfast plus two product names); page 1 of size 2 starts with the
        // priority-9 curated entry.
        Assert.Equal((3, "breakfast"), (total, page[0].Suggestion));
        Assert.Equal(["Kettle", "Toaster"], (await search.GetSuggestionsByMerchantAsync(merchant, SearchSuggestionType.Product)).suggestions.Select(s => s.Suggestion).Order());
        // Deleting with a merchant id that does not own the suggestion returns false and leaves it
        // in place.
        Assert.False(await search.DeleteSuggestionAsync(curated.Id, DbObjectId.NewId()));
        Assert.True(await search.DeleteSuggestionAsync(curated.Id, merchant));
        Assert.Equal(2, (await search.GetSuggestionsByMerchantAsync(merchant)).totalCount);
    }
}
