#pragma warning disable CS8618

using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Services.Platform.ProductFeeds.Models;

public class ProductPerformanceAnalysisResult
{
    public bool Success { get; set; }
    public DbObjectId ProductId { get; set; }
    public ProductFeedType Platform { get; set; }
    public TimeSpan AnalysisWindow { get; set; }
    public DateTime AnalyzedFrom { get; set; }
    public DateTime AnalyzedTo { get; set; }
    public DateTime AnalyzedAt { get; set; }
    /// <summary>
    /// The three sections start as new objects, so even a failed result exposes non-null sections
    /// whose numbers are zero.
    /// </summary>
    public ProductSyncAnalysis SyncAnalysis { get; set; } = new();
    public ProductErrorAnalysis ErrorAnalysis { get; set; } = new();
    public ProductPerformanceMetrics PerformanceMetrics { get; set; } = new();
    public List<string> ImprovementRecommendations { get; set; } = new();
    public string? ErrorMessage { get; set; }
    public string? ErrorCode { get; set; }
    
    /// <summary>
    /// AnalysisWindow stays zero and AnalyzedFrom and AnalyzedTo keep the default DateTime; only
    /// AnalyzedAt gets the current UTC time.
    /// </summary>
    public static ProductPerformanceAnalysisResult Failed(string errorMessage, string errorCode)
    {
        return new ProductPerformanceAnalysisResult
        {
            Success = false,
            ErrorMessage = errorMessage,
            ErrorCode = errorCode,
            AnalyzedAt = DateTime.UtcNow
        };
    }
}

public class ProductSyncAnalysis
{
    public int TotalSyncs { get; set; }
    public int SuccessfulSyncs { get; set; }
    public int FailedSyncs { get; set; }
    public double SuccessRate { get; set; }
    public TimeSpan AverageSyncTime { get; set; }
    /// <summary>
    /// Nullable, unlike the other DateTime properties here, so the absence of a value can be
    /// represented.
    /// </summary>
    public DateTime? LastSuccessfulSync { get; set; }
}

public class ProductErrorAnalysis
{
    public int TotalErrors { get; set; }
    public Dictionary<string, int> ErrorsByType { get; set; } = new();
    public string MostCommonErrorCode { get; set; } = string.Empty;
    public int MostCommonErrorCount { get; set; }
    public Dictionary<string, int> ErrorTrends { get; set; } = new();
}

public class ProductPerformanceMetrics
{
    /// <summary>
    /// This duplicates the result's AnalysisWindow, and nothing in these classes keeps the two
    /// values in sync.
    /// </summary>
    public TimeSpan AnalysisWindow { get; set; }
    public int TotalSyncAttempts { get; set; }
    public double SuccessRate { get; set; }
    public TimeSpan AverageProcessingTime { get; set; }
    public TimeSpan DataFreshness { get; set; }
    public double PerformanceScore { get; set; }
}
