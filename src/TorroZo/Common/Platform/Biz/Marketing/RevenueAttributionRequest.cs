namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>Which attribution model to apply (last-touch when none).</summary>
public class RevenueAttributionRequest
{
    public string? AttributionModel { get; set; }
}
