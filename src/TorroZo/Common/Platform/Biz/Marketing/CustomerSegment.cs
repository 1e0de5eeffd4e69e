namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A stored group of a merchant's customers.</summary>
public class CustomerSegment : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string CriteriaJson { get; set; } = "{}";
    public int CustomerCount { get; set; }
    public int EstimatedReach { get; set; }
    public bool IsActive { get; set; }

    /// <summary>Whether the count is refreshed by its frequency; a static segment refreshes only when forced.</summary>
    public bool IsDynamic { get; set; }
    public SegmentRefreshFrequency? RefreshFrequency { get; set; }
    public List<string>? Tags { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
    public DateTime? LastRefreshedOnUtc { get; set; }
    public DbObjectId? CreatedBy { get; set; }
    public DbObjectId? UpdatedBy { get; set; }
}
