namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A simple A/B test as returned to callers.</summary>
public class ABTestResponse
{
    public DbObjectId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public TestStatus Status { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
