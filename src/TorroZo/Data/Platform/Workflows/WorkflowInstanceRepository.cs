using TorroZo.Common.Platform.Workflows;

namespace TorroZo.Data.Platform.Workflows;

/// <summary>Workflow instances, always looked up within their merchant.</summary>
public class WorkflowInstanceRepository(PlatformDb db) : PlatformRepository<WorkflowInstance>(db)
{
    /// <summary>Stores a new instance, giving it its id.</summary>
    public Task InsertAsync(WorkflowInstance instance) => CreateAsync(instance);

    public Task<WorkflowInstance?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
        => Db.GetQuery<WorkflowInstance>().Where(i => i.Id == id && i.OwnerMerchantId == merchantId).FetchAsync();
}
