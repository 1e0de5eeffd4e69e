using System.Text.Json;
using System.Text.Json.Serialization;
using TorroZo.Common.Platform.ProductFeeds;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.ProductFeeds.Adapters;

/// <summary>
/// Stock level reported for one warehouse. WarehouseId has no default, so it stays null when the
/// payload omits it.
/// </summary>
public class TikTokStock
{
    public int Quantity { get; set; }
    public string WarehouseId { get; set; }
}

public class TikTokImage
{
    public string Url { get; set; } = string.Empty;
    public bool IsMain { get; set; }
}

/// <summary>
/// Response from TikTok product update API (minimal)
/// </summary>
public class TikTokProductUpdateResponse
{
    public string ProductId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// Response from TikTok batch create products API
/// </summary>
public class TikTokBatchCreateResponse
{
    public List<TikTokBatchResult> Results { get; set; } = new();
}

/// <summary>
/// Individual result from TikTok batch operation
/// </summary>
public class TikTokBatchResult
{
    public string OuterId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public bool Success { get; set; }
    /// <summary>
    /// ErrorMessage and Status have no default and stay null when absent, unlike the ids above.
    /// </summary>
    public string ErrorMessage { get; set; }
    public string Status { get; set; }
}

/// <summary>
/// Result of validating a product before submission
/// </summary>
public class ProductValidationResult
{
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// TikTok Shop category list response
/// </summary>
public class TikTokShopCategoryList
{
    [JsonPropertyName("categories")]
    public List<TikTokShopCategory> Categories { get; set; } = new();
}

/// <summary>
/// Individual TikTok Shop category
/// </summary>
public class TikTokShopCategory
{
    /// <summary>
    /// Category ids are read as 64-bit values, so ids beyond the int range still deserialize.
    /// </summary>
    [JsonPropertyName("id")]
    public long Id { get; set; }
    
    /// <summary>
    /// Nullable, so a missing or null parent_id stays null rather than becoming zero.
    /// </summary>
    [JsonPropertyName("parent_id")]
    public long? ParentId { get; set; }
    
    [JsonPropertyName("local_display_name")]
    public string LocalDisplayName { get; set; } = string.Empty;
    
    [JsonPropertyName("global_display_name")]
    public string GlobalDisplayName { get; set; } = string.Empty;
    
    /// <summary>
    /// Only leaf categories are flagged here, and deserialization makes no check on this flag.
    /// </summary>
    [JsonPropertyName("is_leaf")]
    public bool IsLeaf { get; set; }
    
    /// <summary>
    /// No default, so PermissionStatuses is null, not empty, when the response leaves it out.
    /// </summary>
    [JsonPropertyName("permission_statuses")]
    public List<string> PermissionStatuses { get; set; }
}
