using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Services.Platform.ProductFeeds.Models;

/// <summary>
/// Configuration settings for product optimization
/// </summary>
public class ProductOptimizationSettings
{
    /// <summary>
    /// Target audience for the product (e.g., "tech-savvy professionals", "budget-conscious families")
    /// </summary>
    public string TargetAudience { get; set; } = string.Empty;

    /// <summary>
    /// Key selling points to emphasize in descriptions
    /// </summary>
    public List<string> KeySellingPoints { get; set; } = new();

    /// <summary>
    /// Tone of voice for content (e.g., "professional", "friendly", "technical")
    /// </summary>
    public string ToneOfVoice { get; set; } = "professional";

    /// <summary>
    /// Whether to focus on SEO optimization
    /// </summary>
    public bool FocusOnSEO { get; set; } = true;

    /// <summary>
    /// Whether to include emotional triggers in copy
    /// </summary>
    public bool IncludeEmotionalTriggers { get; set; } = true;

    /// <summary>
    /// Level of optimization aggressiveness (0.1 = conservative, 1.0 = aggressive)
    /// </summary>
    public double OptimizationAggressiveness { get; set; } = 0.7;

    /// <summary>
    /// Custom keywords to include in optimization
    /// </summary>
    public List<string> CustomKeywords { get; set; } = new();

    /// <summary>
    /// Language for optimization (default: "en")
    /// </summary>
    public string Language { get; set; } = "en";
}

/// <summary>
/// Result of product optimization operation
/// </summary>
public class ProductOptimizationResult
{
    /// <summary>
    /// Whether optimization was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Type of optimization performed
    /// </summary>
    public ProductOptimizationType OptimizationType { get; set; }

    /// <summary>
    /// Platform for which optimization was performed
    /// </summary>
    public ProductFeedType Platform { get; set; }

    /// <summary>
    /// Original text before optimization
    /// </summary>
    public string OriginalText { get; set; } = string.Empty;

    /// <summary>
    /// Optimized text
    /// </summary>
    public string OptimizedText { get; set; } = string.Empty;

    /// <summary>
    /// Optimization score (0.0 to 1.0, higher is better)
    /// </summary>
    public double OptimizationScore { get; set; }

    /// <summary>
    /// Processing time in milliseconds
    /// </summary>
    public int ProcessingTimeMs { get; set; }

    /// <summary>
    /// Specific suggestions for further improvement
    /// </summary>
    public List<string> ImprovementSuggestions { get; set; } = new();

    /// <summary>
    /// Detailed optimization metrics
    /// </summary>
    public Dictionary<string, double> OptimizationMetrics { get; set; } = new();

    /// <summary>
    /// When optimization was performed
    /// </summary>
    public DateTime OptimizedAt { get; set; }

    /// <summary>
    /// Error message if optimization failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Error code for programmatic handling
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Creates a failed optimization result
    /// </summary>
    public static ProductOptimizationResult Failed(string errorMessage, string errorCode) => new()
    {
        Success = false,
        ErrorMessage = errorMessage,
        ErrorCode = errorCode,
        OptimizedAt = DateTime.UtcNow
    };
}

/// <summary>
/// Complete product optimization result containing all optimization types
/// </summary>
public class CompleteProductOptimizationResult
{
    /// <summary>
    /// Whether the optimization completed successfully across all components
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Product ID that was optimized
    /// </summary>
    public DbObjectId ProductId { get; set; }

    /// <summary>
    /// Title optimization results
    /// </summary>
    public ProductOptimizationResult TitleOptimization { get; set; } = new();

    /// <summary>
    /// Description optimization results
    /// </summary>
    public ProductOptimizationResult DescriptionOptimization { get; set; } = new();

    /// <summary>
    /// Keyword optimization results
    /// </summary>
    public ProductKeywordOptimizationResult KeywordOptimization { get; set; } = new();

    /// <summary>
    /// Performance predictions based on optimization
    /// </summary>
    public ProductPerformancePredictions PerformancePredictions { get; set; } = new();

    /// <summary>
    /// Overall optimization score (0.0 to 1.0)
    /// </summary>
    public double OverallOptimizationScore { get; set; }

    /// <summary>
    /// Total processing time in milliseconds
    /// </summary>
    public int ProcessingTimeMs { get; set; }

    /// <summary>
    /// When optimization was performed
    /// </summary>
    public DateTime OptimizedAt { get; set; }

    /// <summary>
    /// Platform that was optimized for
    /// </summary>
    public ProductFeedType Platform { get; set; }

    /// <summary>
    /// Error message if optimization failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Error code for programmatic handling
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Creates a failed complete optimization result
    /// </summary>
    public static CompleteProductOptimizationResult Failed(string errorMessage, string errorCode) => new()
    {
        Success = false,
        ErrorMessage = errorMessage,
        ErrorCode = errorCode,
        OptimizedAt = DateTime.UtcNow
    };
}

/// <summary>
/// Product keyword optimization result
/// </summary>
public class ProductKeywordOptimizationResult
{
    /// <summary>
    /// Whether keyword optimization was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Product ID whose keywords were optimized
    /// </summary>
    public DbObjectId ProductId { get; set; }

    /// <summary>
    /// Original keywords before optimization
    /// </summary>
    public List<string> CurrentKeywords { get; set; } = new();

    /// <summary>
    /// AI-optimized keywords
    /// </summary>
    public List<string> OptimizedKeywords { get; set; } = new();

    /// <summary>
    /// Keyword scores (relevance, search volume, competition)
    /// </summary>
    public Dictionary<string, double> KeywordScores { get; set; } = new();

    /// <summary>
    /// Estimated search volume for each keyword
    /// </summary>
    public Dictionary<string, int> SearchVolumeEstimates { get; set; } = new();

    /// <summary>
    /// Recommended new keywords to add
    /// </summary>
    public List<string> RecommendedKeywords { get; set; } = new();

    /// <summary>
    /// Overall optimization score (0.0 to 1.0)
    /// </summary>
    public double OptimizationScore { get; set; }

    /// <summary>
    /// Processing time in milliseconds
    /// </summary>
    public int ProcessingTimeMs { get; set; }

    /// <summary>
    /// When optimization was performed
    /// </summary>
    public DateTime OptimizedAt { get; set; }

    /// <summary>
    /// Platform that was optimized for
    /// </summary>
    public ProductFeedType Platform { get; set; }

    /// <summary>
    /// Error message if optimization failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Error code for programmatic handling
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Creates a failed keyword optimization result
    /// </summary>
    public static ProductKeywordOptimizationResult Failed(string errorMessage, string errorCode) => new()
    {
        Success = false,
        ErrorMessage = errorMessage,
        ErrorCode = errorCode,
        OptimizedAt = DateTime.UtcNow
    };
}
