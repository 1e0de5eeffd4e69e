namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A segment's count before and after a refresh.</summary>
public class RefreshSegmentResponse
{
    public int PreviousCount { get; set; }
    public int NewCount { get; set; }
    public DateTime RefreshedOnUtc { get; set; }
}
