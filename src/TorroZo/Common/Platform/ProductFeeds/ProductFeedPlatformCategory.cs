namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>One category of a channel's taxonomy; a root has level 1 and no parent.</summary>
public class ProductFeedPlatformCategory
{
    public string CategoryId { get; set; } = string.Empty;

    public string CategoryName { get; set; } = string.Empty;

    /// <summary>The names from the root down, joined with " &gt; ".</summary>
    public string CategoryPath { get; set; } = string.Empty;

    public string? ParentCategoryId { get; set; }

    public int Level { get; set; }

    public bool IsLeafCategory { get; set; }
}
