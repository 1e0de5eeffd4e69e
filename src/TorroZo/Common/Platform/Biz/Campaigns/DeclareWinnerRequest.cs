namespace TorroZo.Common.Platform.Biz.Campaigns;

/// <summary>The winning variant ("A" or "B") of an A/B test.</summary>
public class DeclareWinnerRequest
{
    public string WinningVariant { get; set; } = string.Empty;
    public string? Notes { get; set; }
}
