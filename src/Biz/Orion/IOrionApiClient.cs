/*
 * Declares the async calls made against the Orion REST API: ensuring and reading tenants,
 * registering and removing workers, creating jobs and starting workflows. Every call takes an
 * optional cancellation token and uses request and response types from the Contracts namespace.
 */
using TorroZo.Services.Platform.Biz.Orion.Contracts;

namespace TorroZo.Services.Platform.Biz.Orion;

public interface IOrionApiClient
{
    // --- Tenant & Onboarding ---
    Task<OrionTenantResponse> EnsureTenantAsync(
        OrionCreateTenantRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads a tenant by its id alone, where EnsureTenantAsync takes a full create request.
    /// </summary>
    Task<OrionTenantResponse> GetTenantAsync(
        string tenantId,
        CancellationToken cancellationToken = default);

    // --- Worker Management ---
    Task RegisterWorkerAsync(
        OrionWorkerRegistrationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes a worker by id only, unlike registration, which takes a whole request object.
    /// </summary>
    Task UnregisterWorkerAsync(
        string workerId,
        CancellationToken cancellationToken = default);

    // --- Job Execution ---
    Task<OrionJobResponse> CreateJobAsync(
        OrionCreateJobRequest request,
        CancellationToken cancellationToken = default);

    // --- Workflow Execution ---
    Task<OrionStartWorkflowResponse> StartWorkflowAsync(
        string workflowId,
        CancellationToken cancellationToken = default);
}
