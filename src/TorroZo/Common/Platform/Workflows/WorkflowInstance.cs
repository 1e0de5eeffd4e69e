/*
 * Holds one persisted run of a workflow definition for one entity: its current state, its status,
 * an optional JSON context, logs of its transitions and actions, and timestamps for start, last
 * move, pause, completion and update.
 */
namespace TorroZo.Common.Platform.Workflows;

/// <summary>A workflow running for one entity: its current state and the history of its transitions and actions.</summary>
public class WorkflowInstance : BaseEntity
{
    public DbObjectId WorkflowDefinitionId { get; set; }

    public WorkflowEntityType EntityType { get; set; }

    public DbObjectId EntityId { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string CurrentStateId { get; set; } = string.Empty;

    public string CurrentStateName { get; set; } = string.Empty;

    /// <summary>
    /// Declared with new, so it hides the base type's Status; code that reads the instance through
    /// the base type sees that member, not this one.
    /// </summary>
    public new WorkflowInstanceStatus Status { get; set; }

    public string? ContextDataJson { get; set; }

    public List<WorkflowTransitionLog> TransitionHistory { get; set; } = new();

    public List<WorkflowActionLog> ActionHistory { get; set; } = new();

    public DateTime StartedOnUtc { get; set; }

    public DateTime LastTransitionOnUtc { get; set; }

    public DateTime? PausedOnUtc { get; set; }

    public DateTime? CompletedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public DbObjectId CreatedBy { get; set; }

    public DbObjectId UpdatedBy { get; set; }
}
