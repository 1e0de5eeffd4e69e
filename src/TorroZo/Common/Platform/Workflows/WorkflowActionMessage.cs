/*
 * Carries one workflow action to a worker with what it needs to run it: the instance and
 * definition ids, the entity acted on, its current state, the merchant and optional context data.
 */
namespace TorroZo.Common.Platform.Workflows;

/// <summary>A queued workflow action for a worker to carry out.</summary>
public class WorkflowActionMessage
{
    public DbObjectId WorkflowInstanceId { get; set; }

    public DbObjectId WorkflowDefinitionId { get; set; }

    public WorkflowActionDefinition Action { get; set; } = new();

    public WorkflowEntityType EntityType { get; set; }

    public DbObjectId EntityId { get; set; }

    public string CurrentStateId { get; set; } = string.Empty;

    public DbObjectId MerchantId { get; set; }

    public Dictionary<string, object>? ContextData { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
