namespace TorroZo.Common.Platform.Workflows;

/// <summary>When a workflow action runs.</summary>
public enum WorkflowActionTrigger
{
    OnEnter,
    OnExit,
    OnTransition,
    OnCompletion,
    OnError
}
