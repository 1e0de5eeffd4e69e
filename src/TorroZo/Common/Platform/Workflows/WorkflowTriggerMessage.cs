namespace TorroZo.Common.Platform.Workflows;

/// <summary>A queued entity event that starts the workflows listening for it.</summary>
public class WorkflowTriggerMessage
{
    public WorkflowEntityType EntityType { get; set; }

    public DbObjectId EntityId { get; set; }

    public WorkflowTriggerType TriggerType { get; set; }

    public string TriggerEvent { get; set; } = string.Empty;

    public DbObjectId MerchantId { get; set; }

    public DbObjectId TriggeredBy { get; set; }

    public Dictionary<string, object>? ContextData { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
