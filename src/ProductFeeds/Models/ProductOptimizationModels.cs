#pragma warning disable CS8618

using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Services.Platform.ProductFeeds.Models;

#region Bulk Optimization Models

/// <summary>
/// Nothing here checks these defaults, so zero, negative or inconsistent values such as BatchSize
/// above MaxProducts pass through unchanged.
/// </summary>
public class BulkOptimizationSettings
{
    public int MaxProducts { get; set; } = 100;
    public int BatchSize { get; set; } = 10;
    public TimeSpan DelayBetweenBatches { get; set; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Each settings instance gets its own nested ProductOptimizationSettings, so changing one bulk
    /// settings object does not affect another.
    /// </summary>
    public ProductOptimizationSettings OptimizationSettings { get; set; } = new();
    public double MinimumOptimizationThreshold { get; set; } = 0.7;
}

/// <summary>
/// The counters are independent properties; nothing in this class keeps ProcessedProducts equal to
/// SuccessfulOptimizations plus FailedOptimizations.
/// </summary>
public class BulkProductOptimizationResult
{
    public bool Success { get; set; }
    public DbObjectId MerchantId { get; set; }
    public ProductFeedType Platform { get; set; }
    public int TotalProducts { get; set; }
    public int ProcessedProducts { get; set; }
    public int SuccessfulOptimizations { get; set; }
    public int FailedOptimizations { get; set; }
    public double OverallOptimizationScore { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so callers can add entries without a null check.
    /// </summary>
    public List<CompleteProductOptimizationResult> OptimizationResults { get; set; } = new();
    public List<BulkOptimizationError> Errors { get; set; } = new();
    public int ProcessingTimeMs { get; set; }
    public DateTime OptimizedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorCode { get; set; }
    
    /// <summary>
    /// Only Success, the two error fields and OptimizedAt are set, leaving every counter and score
    /// at zero, MerchantId and Platform at their defaults, and both lists empty.
    /// </summary>
    public static BulkProductOptimizationResult Failed(string errorMessage, string errorCode)
    {
        return new BulkProductOptimizationResult
        {
            Success = false,
            ErrorMessage = errorMessage,
            ErrorCode = errorCode,
            OptimizedAt = DateTime.UtcNow
        };
    }
}

public class BulkOptimizationError
{
    public DbObjectId ProductId { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
    public string ErrorCode { get; set; } = string.Empty;
    /// <summary>
    /// The initializer runs at construction, so the UTC time records when this object was created
    /// unless a caller overwrites it.
    /// </summary>
    public DateTime ErrorTimestamp { get; set; } = DateTime.UtcNow;
}

#endregion

#region Advanced Optimization Models

/// <summary>
/// Because it derives from ProductOptimizationSettings, an instance can be passed wherever the base
/// settings type is expected.
/// </summary>
public class AdvancedOptimizationSettings : ProductOptimizationSettings
{
    public bool UseAIPoweredGeneration { get; set; } = true;
    public bool OptimizeForSeasonalTrends { get; set; } = true;
    /// <summary>
    /// A fresh RegionalOptimizationSettings is created for each instance, so nested regional
    /// settings are never shared between settings objects.
    /// </summary>
    public RegionalOptimizationSettings RegionalSettings { get; set; } = new();
    public bool IncludeCompetitorAnalysis { get; set; }
    public bool EnableABTesting { get; set; }
    public bool UsePerformanceFeedback { get; set; } = true;
    public int MaxOptimizationIterations { get; set; } = 3;
}

public class RegionalOptimizationSettings
{
    public string TargetRegion { get; set; } = "US";
    public List<string> CulturalPreferences { get; set; } = new();
    public List<string> LocalCompetitors { get; set; } = new();
    /// <summary>
    /// The 0.5 default has no enforced range; any double is accepted.
    /// </summary>
    public double PricingSensitivity { get; set; } = 0.5;
    public Dictionary<string, double> LocalSearchTrends { get; set; } = new();
}

#endregion

#region Analytics Models

/// <summary>
/// IsHealthy and OverallHealthScore are set separately, and nothing here derives one from the
/// other.
/// </summary>
public class OptimizationHealthCheckResult
{
    public bool IsHealthy { get; set; }
    public double OverallHealthScore { get; set; }
    public Dictionary<string, double> ComponentScores { get; set; } = new();
    public List<string> HealthIssues { get; set; } = new();
    public List<string> Recommendations { get; set; } = new();
    public DateTime CheckedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Every total, rate and ratio is stored as assigned; nothing here computes CostPerOptimization or
/// OptimizationSuccessRate from the counts, so the caller supplies consistent values, including
/// when TotalOptimizations is zero.
/// </summary>
public class ProductOptimizationAnalytics
{
    public DbObjectId MerchantId { get; set; }
    public ProductFeedType Platform { get; set; }
    public TimeSpan AnalyticsPeriod { get; set; }
    public DateTime AnalyticsFrom { get; set; }
    public DateTime AnalyticsTo { get; set; }
    public int TotalOptimizations { get; set; }
    public int SuccessfulOptimizations { get; set; }
    public double AverageOptimizationScore { get; set; }
    public double OptimizationSuccessRate { get; set; }
    public double AveragePerformanceImprovement { get; set; }
    public double TotalClickThroughRateImprovement { get; set; }
    public double TotalConversionRateImprovement { get; set; }
    public int AverageSearchRankingImprovement { get; set; }
    public decimal TotalOptimizationCost { get; set; }
    public decimal CostPerOptimization { get; set; }
    public decimal ROIFromOptimizations { get; set; }
    public Dictionary<ProductOptimizationType, int> OptimizationsByType { get; set; } = new();
    public Dictionary<string, int> MostOptimizedKeywords { get; set; } = new();
    public Dictionary<string, double> TopPerformingOptimizations { get; set; } = new();
    /// <summary>
    /// Defaults to the UTC time of construction.
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
}

#endregion
