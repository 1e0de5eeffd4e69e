namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A new simple A/B test.</summary>
public class CreateTestRequest
{
    public string Name { get; set; } = string.Empty;
}
