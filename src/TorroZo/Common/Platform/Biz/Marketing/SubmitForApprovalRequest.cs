namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A request to put a draft post up for approval.</summary>
public class SubmitForApprovalRequest
{
}
