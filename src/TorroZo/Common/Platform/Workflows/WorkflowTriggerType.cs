namespace TorroZo.Common.Platform.Workflows;

/// <summary>The kind of entity event that starts a workflow.</summary>
public enum WorkflowTriggerType
{
    Created,
    Updated,
    StatusChanged,
    Manual
}
