/*
 * Serves typeahead suggestions by layering three sources in order: stored suggestions, matching
 * popular queries from the last 30 days, then product names, and stops adding once the limit is
 * reached. It also records searches with a hashed IP and records later clicks on results. It lets
 * callers manage stored suggestions, seeds suggestions from the product catalog, triggers trending
 * recomputation over a seven-day window, and returns popular-query analytics. The two injected
 * repositories are the only state, and most methods pass through to them or combine their results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using TorroZo.Common.Platform.Biz.Search;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Data.Platform.Biz.Search;
using TorroZo.Data.Platform.Biz.Products;

namespace TorroZo.Services.Platform.Biz.Search;

/// <summary>
/// Every method is async and reads or writes through the two repositories. The service itself keeps
/// no cache or counters between calls.
/// </summary>
public class SearchService : IOEliteService
{
    private readonly SearchRepository _searchRepository;
    private readonly ProductRepository _productRepository;
    
    public SearchService(
        SearchRepository searchRepository,
        ProductRepository productRepository)
    {
        _searchRepository = searchRepository;
        _productRepository = productRepository;
    }
    
    #region Search Suggestions
    
    /// <summary>
    /// Get search suggestions based on query
    /// </summary>
    public async Task<List<string>> GetSearchSuggestionsAsync(string query, DbObjectId merchantId, int limit = 10)
    {
        // Null, whitespace or one-character input returns an empty list before any repository call
        // is made, so "a" yields nothing while "ab" reaches the database.
        if (string.IsNullOrWhiteSpace(query) || query.Length < 2)
        {
            return new List<string>();
        }
        
        // Get suggestions from database
        var suggestions = new List<string>();
        // Stored suggestions are added first, so they sit ahead of the other sources in the
        // result. The final Distinct keeps the first occurrence of each value.
        var dbSuggestions = await _searchRepository.GetSuggestionsAsync(query, merchantId, limit);
        suggestions.AddRange(dbSuggestions.Select(s => s.Suggestion));
        
        // If not enough suggestions, add more from popular queries
        if (suggestions.Count < limit)
        {
            // This fetches up to limit popular queries before filtering, so fewer than limit may
            // survive the Contains check below.
            var popularQueries = await _searchRepository.GetPopularQueriesAsync(
                merchantId, 
                DateTime.UtcNow.AddDays(-30), 
                limit);
            
            // Contains compares ordinally and is case-sensitive. The input is lowercased but the
            // stored query is not, so a stored "Shoes" does not match the input "sho". Take fills
            // only the remaining slots: with limit 10 and 4 stored suggestions, at most 6 are
            // added.
            var additionalSuggestions = popularQueries
                .Where(pq => pq.Query.Contains(query.ToLowerInvariant()))
                .Select(pq => pq.Query)
                .Take(limit - suggestions.Count);
            
            suggestions.AddRange(additionalSuggestions);
        }
        
        // If still not enough, add product-based suggestions
        if (suggestions.Count < limit)
        {
            // Only the slots still open are requested: 10 minus 4 stored minus 3 popular asks for
            // 3 products. Duplicates across sources count toward the limit here and are dropped
            // only at the end, so the returned list can be shorter than limit.
            var productSuggestions = await GetProductBasedSuggestionsAsync(query, merchantId, limit - suggestions.Count);
            suggestions.AddRange(productSuggestions);
        }
        
        // Remove duplicates and return
        return suggestions.Distinct().Take(limit).ToList();
    }
    
    /// <summary>
    /// Generate suggestions from product names
    /// </summary>
    private async Task<List<string>> GetProductBasedSuggestionsAsync(string query, DbObjectId merchantId, int limit)
    {
        // Product names are used verbatim. PageSize caps how many products come back to the number
        // of slots requested.
        var suggestions = new List<string>();
        
        // Search for products matching the query
        var products = await _productRepository.GetProductsAsync(new ProductQuery
        {
            OwnerMerchantId = merchantId,
            NameKeywords = query.ToLowerInvariant(),
            PageSize = limit
        });
        
        // Add product names as suggestions
        suggestions.AddRange(products.Select(p => p.Name));
        
        return suggestions;
    }
    
    #endregion
    
    #region Trending Investigations
    
    /// <summary>
    /// Get trending searches for a merchant
    /// </summary>
    public async Task<List<TrendingSearchDto>> GetTrendingSearchesAsync(DbObjectId merchantId, int limit = 10)
    {
        // Order and count come from the repository. Each row is copied field by field into a DTO.
        var trending = await _searchRepository.GetTrendingSearchesAsync(merchantId, limit);
        
        return trending.Select(t => new TrendingSearchDto
        {
            Query = t.Query,
            SearchCount = t.SearchCount,
            TrendingScore = t.TrendingScore
        }).ToList();
    }
    #endregion
    
    #region Search History
    
    /// <summary>
    /// Track a search query
    /// </summary>
    public async Task<SearchHistory> TrackSearchAsync(
        string query,
        DbObjectId merchantId,
        DbObjectId? customerId,
        int resultCount,
        string searchType = "products",
        Dictionary<string, string> filters = null,
        string sessionId = null,
        string userAgent = null,
        string ipAddress = null)
    {
        // The raw IP is never placed on the record. A non-null IP is replaced by its hash, and a
        // null IP stays null.
        var history = new SearchHistory
        {
            OwnerMerchantId = merchantId,
            CustomerId = customerId,
            Query = query,
            ResultCount = resultCount,
            SearchType = searchType,
            Filters = filters,
            SessionId = sessionId,
            UserAgent = userAgent,
            IpAddressHash = ipAddress != null ? HashIpAddress(ipAddress) : null,
        };
        
        // Returns the SearchHistory the repository gives back, not the local object.
        return await _searchRepository.TrackSearchAsync(history);
    }
    
    /// <summary>
    /// Update search history when user clicks on result
    /// </summary>
    public async Task<bool> TrackSearchClickAsync(DbObjectId searchHistoryId, DbObjectId? clickedProductId)
    {
        // Passes through the repository's bool result unchanged.
        return await _searchRepository.UpdateSearchClickAsync(searchHistoryId, clickedProductId);
    }
    
    /// <summary>
    /// Get recent searches for a customer
    /// </summary>
    public async Task<List<string>> GetCustomerRecentSearchesAsync(DbObjectId customerId, DbObjectId merchantId, int limit = 10)
    {
        var history = await _searchRepository.GetCustomerSearchHistoryAsync(customerId, merchantId, limit);
        // The limit applies before Distinct, so repeated queries shrink the list: 10 history rows
        // holding 3 repeats return 7 strings, in order of first occurrence.
        return history.Select(h => h.Query).Distinct().ToList();
    }
    
    #endregion
    
    #region Search Management
    
    /// <summary>
    /// Create or update a search suggestion
    /// </summary>
    public async Task<SearchSuggestion> UpsertSuggestionAsync(SearchSuggestion suggestion)
    {
        // ValidateSuggestion throws ArgumentException before anything is written, so invalid input
        // never reaches the repository.
        ValidateSuggestion(suggestion);
        return await _searchRepository.UpsertSuggestionAsync(suggestion);
    }
    
    /// <summary>
    /// Delete a search suggestion
    /// </summary>
    public async Task<bool> DeleteSuggestionAsync(DbObjectId suggestionId, DbObjectId merchantId)
    {
        // The merchant id is passed along with the suggestion id, and the repository's result is
        // returned as is.
        return await _searchRepository.DeleteSuggestionAsync(suggestionId, merchantId);
    }
    
    /// <summary>
    /// Get all suggestions for a merchant (admin)
    /// </summary>
    public async Task<(List<SearchSuggestion> suggestions, int totalCount)> GetSuggestionsByMerchantAsync(
        DbObjectId merchantId,
        SearchSuggestionType? type = null,
        bool? isActive = null,
        int page = 1,
        int limit = 50)
    {
        // Defaults give page 1 with 50 rows. The tuple of rows and total count comes straight from
        // the repository.
        return await _searchRepository.GetSuggestionsByMerchantAsync(
            merchantId, type, isActive, page, limit);
    }
    
    /// <summary>
    /// Generate search suggestions from product catalog
    /// </summary>
    public async Task<int> GenerateSuggestionsFromCatalogAsync(DbObjectId merchantId)
    {
        // Counts upsert calls, not newly created rows, so running this twice reports the same
        // number both times.
        int generatedCount = 0;
        
        // Generate from product names
        var products = await _productRepository.GetProductsAsync(new ProductQuery
        {
            OwnerMerchantId = merchantId,
            PageSize = 100
        });
        
        foreach (var product in products)
        {
            // Each suggestion links back to its product through RelatedEntityId and is created
            // active with priority 5.
            var suggestion = new SearchSuggestion
            {
                OwnerMerchantId = merchantId,
                Suggestion = product.Name,
                Type = SearchSuggestionType.Product,
                RelatedEntityId = product.Id,
                IsActive = true,
                Priority = 5
            };
            
            await _searchRepository.UpsertSuggestionAsync(suggestion);
            generatedCount++;
        }
        
        return generatedCount;
    }
    
    #endregion
    
    #region Trending Search Management
    
    /// <summary>
    /// Update trending searches (run periodically)
    /// </summary>
    public async Task UpdateTrendingSearchesAsync(DbObjectId merchantId)
    {
        var endDate = DateTime.UtcNow;
        // The window is the seven days ending at the current UTC time.
        var startDate = endDate.AddDays(-7); // Last 7 days
        
        await _searchRepository.UpdateTrendingSearchesAsync(merchantId, startDate, endDate);
    }
    
    #endregion
    
    #region Analytics
    
    /// <summary>
    /// Get search analytics for merchant
    /// </summary>
    public async Task<SearchAnalytics> GetSearchAnalyticsAsync(
        DbObjectId merchantId,
        DateTime? since = null)
    {
        // Without a since value, the period defaults to the last 30 days.
        var sinceDate = since ?? DateTime.UtcNow.AddDays(-30);
        
        // Get popular queries
        var popularQueries = await _searchRepository.GetPopularQueriesAsync(merchantId, sinceDate, 10);
        
        // At most 10 popular queries are included. PeriodEnd is a second UtcNow read, taken a
        // moment after sinceDate was computed.
        return new SearchAnalytics
        {
            PopularQueries = popularQueries.Select(pq => new PopularQueryDto
            {
                Query = pq.Query,
                Count = pq.Count
            }).ToList(),
            PeriodStart = sinceDate,
            PeriodEnd = DateTime.UtcNow
        };
    }
    #endregion
    
    #region Helper Methods
    
    /// <summary>
    /// Validate search suggestion
    /// </summary>
    private void ValidateSuggestion(SearchSuggestion suggestion)
    {
        // The null and whitespace check comes first, so the Length check below never sees a null
        // string.
        if (string.IsNullOrWhiteSpace(suggestion.Suggestion))
        {
            throw new ArgumentException("Suggestion text is required");
        }
        
        // A 200-character suggestion passes and a 201-character one throws.
        if (suggestion.Suggestion.Length > 200)
        {
            throw new ArgumentException("Suggestion text cannot exceed 200 characters");
        }
        
        // A suggestion with an empty merchant id is rejected, because suggestions are looked up
        // per merchant.
        if (suggestion.OwnerMerchantId == DbObjectId.Empty)
        {
            throw new ArgumentException("Merchant ID is required");
        }
    }
    
    /// <summary>
    /// Hash IP address for privacy
    /// </summary>
    private string HashIpAddress(string ipAddress)
    {
        // The SHA-256 digest of the UTF-8 bytes is Base64-encoded, and the 32-byte hash becomes a
        // 44-character string. The same IP always gives the same string, so searches can be
        // grouped by IP without storing the address.
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(ipAddress);
        var hash = sha256.ComputeHash(bytes);
        return Convert.ToBase64String(hash);
    }
    
    #endregion
}

#region DTO Classes

/// <summary>
/// Carries the trending rows returned by GetTrendingSearchesAsync.
/// </summary>
public class TrendingSearchDto
{
    /// <summary>
    /// Defaults to an empty string, so Query is not null unless a caller sets it to null.
    /// </summary>
    public string Query { get; set; } = string.Empty;
    public int SearchCount { get; set; }
    public decimal TrendingScore { get; set; }
}

/// <summary>
/// Returned by GetSearchAnalyticsAsync, which fills only PopularQueries, PeriodStart and PeriodEnd.
/// </summary>
public class SearchAnalytics
{
    public int TotalSearches { get; set; }
    public int SearchesWithResults { get; set; }
    public int SearchesWithClicks { get; set; }
    public decimal ClickThroughRate { get; set; }
    public decimal ZeroResultRate { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    /// <summary>
    /// Starts as an empty list, so readers can enumerate it without a null check.
    /// </summary>
    public List<PopularQueryDto> PopularQueries { get; set; } = new();
}

public class PopularQueryDto
{
    /// <summary>
    /// Holds the query text copied from a popular-query row.
    /// </summary>
    public string Query { get; set; } = string.Empty;
    public int Count { get; set; }
}

#endregion
