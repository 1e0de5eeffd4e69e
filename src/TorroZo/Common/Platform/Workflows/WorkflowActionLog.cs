namespace TorroZo.Common.Platform.Workflows;

/// <summary>The recorded result of one workflow action.</summary>
public class WorkflowActionLog
{
    public string ActionId { get; set; } = string.Empty;

    public WorkflowActionStatus Status { get; set; }

    public string? ErrorMessage { get; set; }
}
