namespace TorroZo.Common.Platform.Workflows;

/// <summary>Where a running workflow stands.</summary>
public enum WorkflowInstanceStatus
{
    Active,
    Paused,
    Completed,
    Failed,
    Cancelled
}
