namespace TorroZo.Common.Platform.Workflows;

/// <summary>A merchant's workflow for one kind of entity: its states, the allowed transitions between them and the actions they run. It starts on its trigger type and event.</summary>
public class WorkflowDefinition : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }

    public WorkflowEntityType EntityType { get; set; }

    public WorkflowTriggerType TriggerType { get; set; }

    public string TriggerEvent { get; set; } = string.Empty;

    public List<WorkflowState> States { get; set; } = new();

    public List<WorkflowTransition> Transitions { get; set; } = new();

    public List<WorkflowActionDefinition> Actions { get; set; } = new();
}
