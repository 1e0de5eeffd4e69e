/*
 * Stores customer erasure jobs on the platform repository base and exposes them through an
 * interface that the rest of the program uses. Lookups go by request id or by the repository's own
 * id, and the interface's create reports success as a bool instead of the stored job. A job whose
 * tenant cannot be resolved can be closed out as Failed by its id alone. The request id handed
 * back tells the caller which request that job belonged to.
 */
using TorroZo.Biz.Customers;

namespace TorroZo.Data.Platform;

/// <summary>Customer erasure jobs, unique by request id.</summary>
public interface ICustomerErasureJobRepository
{
    Task<CustomerErasureJob?> GetByRequestIdAsync(string requestId);
    Task<CustomerErasureJob?> GetByIdAsync(string id);
    Task<bool> CreateAsync(CustomerErasureJob job);
    Task<bool> UpdateAsync(CustomerErasureJob job);
    void BindTenant(string tenantId);

    /// <summary>Marks a queued or running job Failed whatever its tenant; its request id, or null when none was marked.</summary>
    Task<string?> MarkLostTenantJobFailedAsync(string jobId);
}

public class CustomerErasureJobRepository(PlatformDb db) : PlatformRepository<CustomerErasureJob>(db), ICustomerErasureJobRepository
{
    public Task<CustomerErasureJob?> GetByRequestIdAsync(string requestId)
        => Db.GetQuery<CustomerErasureJob>().Where(j => j.RequestId == requestId).FetchAsync();

    /// <summary>
    /// Explicit interface member: the base CreateAsync hands back the stored job or null, so any
    /// non-null result counts as created.
    /// </summary>
    async Task<bool> ICustomerErasureJobRepository.CreateAsync(CustomerErasureJob job) => await CreateAsync(job) != null;

    public async Task<string?> MarkLostTenantJobFailedAsync(string jobId)
    {
        // An id that does not parse as a DbObjectId yields a null job and so no change, the same
        // as an id with no stored job.
        var job = DbObjectId.TryParse(jobId, out var id)
            ? await Db.GetQuery<CustomerErasureJob>().Where(j => j.Id == id).FetchAsync()
            : null;
        // Only Queued or Processing jobs are changed; any other status, or no job, returns null,
        // so a second call on the same job returns null because it is already Failed.
        if (job is not { Status: ErasureJobStatus.Queued or ErasureJobStatus.Processing })
            return null;
        job.Status = ErasureJobStatus.Failed;
        job.CompletedAtUtc = DateTime.UtcNow;
        // Names the step that failed so the job records where it stopped; the request id comes
        // back only when the update is saved.
        job.FailedSteps.Add("resolve_tenant");
        return await UpdateAsync(job) ? job.RequestId : null;
    }
}
