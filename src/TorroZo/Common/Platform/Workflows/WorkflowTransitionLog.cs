/*
 * Records one state change of an instance, with each state's name stored beside its id, who made
 * the change, whether it was automatic, and optional notes.
 */
namespace TorroZo.Common.Platform.Workflows;

/// <summary>One move of a workflow instance between states.</summary>
public class WorkflowTransitionLog
{
    public DateTime TransitionedOnUtc { get; set; }

    public string FromStateId { get; set; } = string.Empty;

    public string FromStateName { get; set; } = string.Empty;

    public string ToStateId { get; set; } = string.Empty;

    public string ToStateName { get; set; } = string.Empty;

    public DbObjectId TransitionedBy { get; set; }

    public bool IsAutomatic { get; set; }

    public string? Notes { get; set; }
}
