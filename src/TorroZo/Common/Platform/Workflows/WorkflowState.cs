namespace TorroZo.Common.Platform.Workflows;

/// <summary>One state of a workflow definition.</summary>
public class WorkflowState
{
    public string StateId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public WorkflowStateType Type { get; set; }
}
