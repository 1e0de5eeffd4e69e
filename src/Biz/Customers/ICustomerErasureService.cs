using TorroZo.Biz.Customers;
using TorroZo.DTOs.Customers;

namespace TorroZo.Services.Platform.Biz.Customers;

/// <summary>
/// Customer-data erasure orchestration: enqueues one per-customer erasure job
/// (restate-safe through a unique request id), reports its status and runs
/// its ordered, idempotent continuation.
/// </summary>
public interface ICustomerErasureService
{
    /// <summary>
    /// Creates (or idempotently restates) the per-customer erasure job carrying
    /// the hard-delete flag and the lawful basis.
    /// </summary>
    Task<CustomerErasureAcceptedDto> InitiateErasureAsync(
        string customerId,
        string requestId,
        string requestedBy,
        bool hardDelete,
        ErasureLegalBasis legalBasis,
        CancellationToken cancellationToken = default);

    /// <summary>Read current state for a job.</summary>
    Task<CustomerErasureStatusDto> GetErasureStatusAsync(
        string customerId,
        string requestId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Run one ordered, idempotent continuation pass for a job.
    /// </summary>
    Task ExecuteErasureAsync(
        string jobId,
        string? tenantId = null,
        CancellationToken cancellationToken = default,
        string? requestId = null);
}
