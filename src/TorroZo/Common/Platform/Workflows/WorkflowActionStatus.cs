namespace TorroZo.Common.Platform.Workflows;

/// <summary>The result of carrying out a workflow action.</summary>
public enum WorkflowActionStatus
{
    Succeeded,
    Failed
}
