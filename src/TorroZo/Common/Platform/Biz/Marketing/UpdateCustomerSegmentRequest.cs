namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>The segment fields to change; a null field stays as it is.</summary>
public class UpdateCustomerSegmentRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? CriteriaJson { get; set; }
    public bool? IsDynamic { get; set; }
    public SegmentRefreshFrequency? RefreshFrequency { get; set; }
    public List<string>? Tags { get; set; }
    public bool? IsActive { get; set; }
}
