namespace TorroZo.Common.Platform.Workflows;

/// <summary>An action of a workflow, run on its trigger at its state or transition, in execution order.</summary>
public class WorkflowActionDefinition
{
    public string Name { get; set; } = string.Empty;

    public WorkflowActionType ActionType { get; set; }

    public WorkflowActionTrigger Trigger { get; set; }

    public string? StateId { get; set; }

    public string? TransitionId { get; set; }

    public int ExecutionOrder { get; set; }
}
