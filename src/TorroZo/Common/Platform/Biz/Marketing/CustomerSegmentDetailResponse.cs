namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A stored customer segment with its criteria and who changed it.</summary>
public class CustomerSegmentDetailResponse : CustomerSegmentSummary
{
    public string CriteriaJson { get; set; } = string.Empty;
    public SegmentRefreshFrequency? RefreshFrequency { get; set; }
    public List<string>? Tags { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
    public DbObjectId? CreatedBy { get; set; }
    public DbObjectId? UpdatedBy { get; set; }
}
