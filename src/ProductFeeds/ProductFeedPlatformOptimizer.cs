/*
 * Plain data holders for platform text optimization: length limits, keyword lists and a preferred
 * format per platform, plus a result shape pairing named numeric metrics with suggestion strings.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Platform.ProductFeeds;
using TorroZo.Services.Platform.ProductFeeds.Roots;
using TorroZo.Services.Platform.ProductFeeds.Taxonomy;

namespace TorroZo.Services.Platform.ProductFeeds;

public class PlatformOptimizationRules
{
    public int MaxTitleLength { get; set; }
    public int MaxDescriptionLength { get; set; }
    public int RecommendedTitleLength { get; set; }
    public int RecommendedDescriptionLength { get; set; }
    /// <summary>
    /// Defaults to an empty array, so iterating it needs no null check unless null is assigned
    /// explicitly.
    /// </summary>
    public string[] RequiredKeywords { get; set; } = Array.Empty<string>();
    public string[] ForbiddenWords { get; set; } = Array.Empty<string>();
    public string PreferredFormat { get; set; } = string.Empty;
}

public class ProductTextAnalysis
{
    public Dictionary<string, double> Metrics { get; set; } = new();
    public List<string> Suggestions { get; set; } = new();
}
