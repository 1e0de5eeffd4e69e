/*
 * Carries the listed fields of a CustomerSegment with a DbObjectId Id;
 * CustomerSegmentDetailResponse extends it with criteria, refresh frequency, tags and audit
 * fields, and CustomerSegmentListResponse pages it.
 */
namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A stored customer segment as listed.</summary>
public class CustomerSegmentSummary
{
    public DbObjectId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int CustomerCount { get; set; }
    public int EstimatedReach { get; set; }
    public bool IsActive { get; set; }
    public bool IsDynamic { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? LastRefreshedOnUtc { get; set; }
}
