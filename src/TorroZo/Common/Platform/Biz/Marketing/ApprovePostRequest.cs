namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>An approval of a pending post.</summary>
public class ApprovePostRequest
{
}
