/*
 * Holds predicted performance figures for a product as plain settable properties, with no logic or
 * validation of their values.
 */
namespace TorroZo.Services.Platform.ProductFeeds.Models
{
    /// <summary>
    /// Container for product performance predictions
    /// </summary>
    public class ProductPerformancePredictions
    {
        public double ExpectedClickThroughRateImprovement { get; set; }
        public double ExpectedConversionRateImprovement { get; set; }
        public int ExpectedSearchRankingImprovement { get; set; }
        public double ConfidenceScore { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null unless a caller assigns null.
        /// </summary>
        public string PredictionBasis { get; set; } = string.Empty;
    }
}
