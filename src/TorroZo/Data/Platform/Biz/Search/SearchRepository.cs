using TorroZo.Common.Platform.Biz.Search;

namespace TorroZo.Data.Platform.Biz.Search;

/// <summary>
/// Search suggestions, search history and trending searches, per merchant. Queries are compared
/// trimmed and in lower case.
/// </summary>
public class SearchRepository(PlatformDb db) : PlatformRepository<SearchSuggestion>(db)
{
    /// <summary>The merchant's active suggestions containing the query, highest priority first.</summary>
    public async Task<IEnumerable<SearchSuggestion>> GetSuggestionsAsync(string query, DbObjectId merchantId, int limit)
        => await Db.GetQuery<SearchSuggestion>()
            .Where(s => s.OwnerMerchantId == merchantId && s.IsActive && Matches(query.Trim(), s.Suggestion))
            .OrderByDescending(s => s.Priority).Take(limit).ToListAsync();

    /// <summary>The most searched queries since the given time, most searched first.</summary>
    public async Task<List<PopularQuery>> GetPopularQueriesAsync(DbObjectId merchantId, DateTime since, int limit)
        => (await SearchesAsync(merchantId, since, DateTime.MaxValue))
            .GroupBy(h => Normalize(h.Query))
            .Select(g => new PopularQuery { Query = g.Key, Count = g.Count() })
            .OrderByDescending(q => q.Count).Take(limit).ToList();

    public Task<List<TrendingSearch>> GetTrendingSearchesAsync(DbObjectId merchantId, int limit)
        => Db.GetQuery<TrendingSearch>().Where(t => t.OwnerMerchantId == merchantId)
            .OrderByDescending(t => t.TrendingScore).Take(limit).ToListAsync();

    public async Task<SearchHistory> TrackSearchAsync(SearchHistory history)
    {
        history.Id = DbObjectId.NewId();
        history.CreatedAt = DateTime.UtcNow;
        await Db.GetCollection<SearchHistory>().InsertOneAsync(history);
        return history;
    }

    /// <summary>Records the click on a search's results; false when there is no such search.</summary>
    public async Task<bool> UpdateSearchClickAsync(DbObjectId historyId, DbObjectId? productId)
    {
        var history = await Db.GetQuery<SearchHistory>().Where(h => h.Id == historyId).FetchAsync();
        if (history == null)
            return false;
        history.ClickedProductId = productId;
        history.ClickedAt = DateTime.UtcNow;
        return await Db.GetMongoDbCollection<SearchHistory>().ReplaceOneAsync(h => h.Id == historyId, history) > 0;
    }

    /// <summary>The customer's latest searches in the merchant's store, newest first.</summary>
    public Task<List<SearchHistory>> GetCustomerSearchHistoryAsync(DbObjectId customerId, DbObjectId merchantId, int limit)
        => Db.GetQuery<SearchHistory>().Where(h => h.CustomerId == customerId && h.OwnerMerchantId == merchantId)
            .OrderByDescending(h => h.CreatedAt).Take(limit).ToListAsync();

    /// <summary>
    /// Stores the suggestion, replacing the one of the same id, else the merchant's one of the same
    /// type and text.
    /// </summary>
    public async Task<SearchSuggestion> UpsertSuggestionAsync(SearchSuggestion suggestion)
    {
        var existing = await Db.GetQuery<SearchSuggestion>()
            .Where(s => s.OwnerMerchantId == suggestion.OwnerMerchantId
                        && (s.Id == suggestion.Id || (s.Type == suggestion.Type && Normalize(s.Suggestion) == Normalize(suggestion.Suggestion))))
            .FetchAsync();
        if (existing == null)
            return await CreateAsync(suggestion);
        suggestion.Id = existing.Id;
        suggestion.CreatedAt = existing.CreatedAt;
        await UpdateAsync(suggestion);
        return suggestion;
    }

    public async Task<bool> DeleteSuggestionAsync(DbObjectId id, DbObjectId merchantId)
        => (await Db.GetQuery<SearchSuggestion>().Where(s => s.Id == id && s.OwnerMerchantId == merchantId).DeleteAsync()).DeletedCount > 0;

    /// <summary>One page (from 1) of the merchant's suggestions, highest priority first, and how many match in all.</summary>
    public async Task<(List<SearchSuggestion>, int)> GetSuggestionsByMerchantAsync(DbObjectId merchantId,
        SearchSuggestionType? type, bool? isActive, int page, int limit)
    {
        var matching = await Db.GetQuery<SearchSuggestion>()
            .Where(s => s.OwnerMerchantId == merchantId && (type == null || s.Type == type) && (isActive == null || s.IsActive == isActive))
            .OrderByDescending(s => s.Priority).ToListAsync();
        return (matching.Skip((Math.Max(page, 1) - 1) * limit).Take(limit).ToList(), matching.Count);
    }

    /// <summary>
    /// Replaces the merchant's trending searches with those of the window: each search counts 1,
    /// rising to 2 for one made at the window's end.
    /// </summary>
    public async Task UpdateTrendingSearchesAsync(DbObjectId merchantId, DateTime start, DateTime end)
    {
        var window = Math.Max((end - start).Ticks, 1);
        var trending = (await SearchesAsync(merchantId, start, end))
            .GroupBy(h => Normalize(h.Query))
            .Select(g => new TrendingSearch
            {
                OwnerMerchantId = merchantId,
                Query = g.Key,
                SearchCount = g.Count(),
                TrendingScore = Math.Round(g.Sum(h => 1 + (decimal)(h.CreatedAt - start).Ticks / window), 4)
            }).ToList();

        await Db.GetQuery<TrendingSearch>().Where(t => t.OwnerMerchantId == merchantId).DeleteAsync();
        foreach (var search in trending)
        {
            search.Id = DbObjectId.NewId();
            search.CreatedAt = end;
            await Db.GetCollection<TrendingSearch>().InsertOneAsync(search);
        }
    }

    private Task<List<SearchHistory>> SearchesAsync(DbObjectId merchantId, DateTime from, DateTime to)
        => Db.GetQuery<SearchHistory>()
            .Where(h => h.OwnerMerchantId == merchantId && h.CreatedAt >= from && h.CreatedAt <= to && !string.IsNullOrWhiteSpace(h.Query))
            .ToListAsync();

    private static string Normalize(string query) => query.Trim().ToLowerInvariant();
}
