namespace TorroZo.Common.Platform.Biz.Search;

/// <summary>What a curated suggestion points at.</summary>
public enum SearchSuggestionType
{
    Query,
    Product,
    Category,
    Brand
}

/// <summary>A curated search suggestion of a merchant; a higher priority comes first.</summary>
public class SearchSuggestion : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }

    public string Suggestion { get; set; } = string.Empty;

    public SearchSuggestionType Type { get; set; }

    public DbObjectId? RelatedEntityId { get; set; }

    public bool IsActive { get; set; }

    public int Priority { get; set; }
}
