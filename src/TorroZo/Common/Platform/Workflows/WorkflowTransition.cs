namespace TorroZo.Common.Platform.Workflows;

/// <summary>An allowed move from one state to another.</summary>
public class WorkflowTransition
{
    public string TransitionId { get; set; } = string.Empty;

    public string FromStateId { get; set; } = string.Empty;

    public string ToStateId { get; set; } = string.Empty;
}
