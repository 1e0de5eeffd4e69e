namespace TorroZo.Common.Platform.Workflows;

/// <summary>The role of a state: a workflow starts in its Initial state and ends in a Final or Error one.</summary>
public enum WorkflowStateType
{
    Initial,
    Intermediate,
    Final,
    Error
}
