/*
 * Plain data holder for one category auto-mapping attempt: success flag, matched names and path,
 * confidence score, approval flag and error text.
 */
namespace TorroZo.Services.Platform.ProductFeeds;

/// <summary>
/// Result of auto-mapping attempt
/// </summary>
public class ProductFeedCategoryMappingServiceResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Starts as an empty string but stays nullable, so callers may still assign null.
    /// </summary>
    public string? TorroZoCategoryName { get; set; } = string.Empty;
    public string? PlatformCategoryName { get; set; } = string.Empty;
    public string? PlatformCategoryPath { get; set; } = string.Empty;
    public double ConfidenceScore { get; set; }
    public bool RequiresApproval { get; set; }
    public string? ErrorMessage { get; set; }
}
