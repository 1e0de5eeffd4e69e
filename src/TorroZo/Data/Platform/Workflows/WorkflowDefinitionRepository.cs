using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Workflows;

namespace TorroZo.Data.Platform.Workflows;

/// <summary>Workflow definitions, always looked up within their merchant.</summary>
public class WorkflowDefinitionRepository(PlatformDb db) : PlatformRepository<WorkflowDefinition>(db)
{
    /// <summary>The merchant's active definitions for the entity type that start on the trigger and event.</summary>
    public Task<List<WorkflowDefinition>> GetActiveWorkflowsForTriggerAsync(DbObjectId merchantId,
        WorkflowEntityType entityType, WorkflowTriggerType triggerType, string triggerEvent)
        => Db.GetQuery<WorkflowDefinition>()
            .Where(d => d.OwnerMerchantId == merchantId && d.EntityType == entityType && d.TriggerType == triggerType
                        && d.TriggerEvent == triggerEvent && d.Status == EntityStatus.Active)
            .ToListAsync();

    public Task<WorkflowDefinition?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
        => Db.GetQuery<WorkflowDefinition>().Where(d => d.Id == id && d.OwnerMerchantId == merchantId).FetchAsync();
}
