namespace TorroZo.Common.Platform.Biz.Search;

/// <summary>One search made in a merchant's store, and the product clicked from its results.</summary>
public class SearchHistory : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }

    public DbObjectId? CustomerId { get; set; }

    public string Query { get; set; } = string.Empty;

    public int ResultCount { get; set; }

    public string SearchType { get; set; } = string.Empty;

    public Dictionary<string, string>? Filters { get; set; }

    public string? SessionId { get; set; }

    public string? UserAgent { get; set; }

    public string? IpAddressHash { get; set; }

    public DbObjectId? ClickedProductId { get; set; }

    public DateTime? ClickedAt { get; set; }
}

/// <summary>A query and how often it was searched.</summary>
public class PopularQuery
{
    public string Query { get; set; } = string.Empty;

    public int Count { get; set; }
}

/// <summary>A query trending in a merchant's store: its searches in the window and its recency-weighted score.</summary>
public class TrendingSearch : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }

    public string Query { get; set; } = string.Empty;

    public int SearchCount { get; set; }

    public decimal TrendingScore { get; set; }
}
