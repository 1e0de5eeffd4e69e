namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A rejection of a pending post, with why.</summary>
public class RejectPostRequest
{
    public string? Reason { get; set; }
}
