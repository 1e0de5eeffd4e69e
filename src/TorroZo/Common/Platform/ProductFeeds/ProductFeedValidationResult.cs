namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>The outcome of validating a channel configuration: errors, and required fields that are missing.</summary>
public class ProductFeedValidationResult
{
    public bool Success { get; set; }

    public bool IsConfigurationComplete { get; set; }

    public List<string> ValidationErrors { get; set; } = new();

    public Dictionary<string, string> MissingRequiredFields { get; set; } = new();

    public string? ErrorMessage { get; set; }

    public string? ErrorCode { get; set; }
}
