namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A new customer segment; its name is unique within the merchant.</summary>
public class CreateCustomerSegmentRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string CriteriaJson { get; set; } = "{}";
    public bool IsDynamic { get; set; }
    public SegmentRefreshFrequency? RefreshFrequency { get; set; }
    public List<string>? Tags { get; set; }
}
