/*
 * Accepts privacy-law erasure requests for a customer, then carries each one out as a stored job
 * made of ordered steps. InitiateErasureAsync checks the input and that the customer belongs to
 * the caller's tenant. It reuses a job already stored under the same request id for the same
 * customer, refuses hard deletion when orders exist, stores a Queued job and starts
 * ExecuteErasureAsync in the background with the tenant captured at request time.
 * ExecuteErasureAsync binds the repositories to that tenant and reloads the job and customer. It
 * then runs anonymisation with cache eviction, consent withdrawal, session logging and the Origin
 * Auth notification through StepAsync, which records each step and the progress on the job for
 * GetErasureStatusAsync to read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Customers;
using TorroZo.Common.Security;
using TorroZo.Common.Platform.Tenancy;
using TorroZo.Common.Infrastructure;
using TorroZo.Data.Platform;
using TorroZo.DTOs.Customers;
using TorroZo.Services.Platform.Caching;

namespace TorroZo.Services.Platform.Biz.Customers;

public class CustomerErasureService : IScopedService, IOEliteService, ICustomerErasureService
{
    /// <summary>
    /// Pause between Origin Auth attempts; with three attempts there are at most two pauses, 10
    /// seconds of waiting in all.
    /// </summary>
    private static readonly TimeSpan OriginAuthRetryDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Maps how many steps are recorded on the job to a progress percent: after one step it shows
    /// 20, after four it shows 80; Completed sets 100 separately.
    /// </summary>
    private static readonly Dictionary<int, int> StepProgress = new() { { 1, 20 }, { 2, 40 }, { 3, 60 }, { 4, 80 } };
    private readonly ICustomerRepository _customerRepo;
    private readonly ICustomerErasureJobRepository _jobRepo;
    private readonly IOrderRepository _orderRepo;
    private readonly IPlatformCacheService _cacheService;
    private readonly IAuditService _auditService;
    private readonly ITenantContext _tenantContext;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<CustomerErasureService> _logger;
    /// <summary>
    /// Category passed with every audit entry this class writes.
    /// </summary>
    private const string AuditCategory = "CustomerErasure";
    private const string QueueName = "customers.erasure";

    public CustomerErasureService(
        ICustomerRepository customerRepository,
        ICustomerErasureJobRepository jobRepository,
        IOrderRepository orderRepository,
        IPlatformCacheService cacheService,
        IAuditService auditService,
        ITenantContext tenantContext,
        IHttpClientFactory httpClientFactory,
        ILogger<CustomerErasureService> logger,
        IAppConfig appConfig)
    {
        _customerRepo = customerRepository;
        _jobRepo = jobRepository;
        _orderRepo = orderRepository;
        _cacheService = cacheService;
        _auditService = auditService;
        _tenantContext = tenantContext;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Errors are raised as TorroZoException carrying an error code and an HTTP status; on success
    /// the returned DTO describes the queued or already existing job.
    /// </summary>
    public async Task<CustomerErasureAcceptedDto?> InitiateErasureAsync(
        string customerId, string requestId, string? requestedBy,
        bool hardDelete, ErasureLegalBasis legalBasis, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(customerId))
            throw new TorroZoException("customerId is required.", "INVALID_REQUEST", null, 400);
        if (string.IsNullOrWhiteSpace(requestId))
            throw new TorroZoException("requestId is required.", "INVALID_REQUEST", null, 400);

        // Tenant isolation: a tenant-less caller must not be able to erase any
        // customer. Validate the ambient tenant scope before any repository access.
        var capturedTenantId = _tenantContext.TenantId;
        // A missing tenant gets the same 404 and message as an unknown customer, so the caller
        // cannot tell the two cases apart.
        if (!TenantScopeValue.IsPresent(capturedTenantId))
            throw new TorroZoException("Customer not found.", "CUSTOMER_NOT_FOUND", null, 404);

        var customer = await _customerRepo.GetByIdAsync(customerId);
        // Customer.Region holds the owning tenant; a customer of another tenant is answered
        // exactly like a missing one.
        if (customer == null || customer.Region != capturedTenantId)
            throw new TorroZoException("Customer not found.", "CUSTOMER_NOT_FOUND", null, 404);

        var existing = await _jobRepo.GetByRequestIdAsync(requestId);
        if (existing != null)
        {
            // Replay of the same request id for the same customer returns the stored job's state
            // instead of creating a second job; the ids are compared as strings.
            if (existing.CustomerId.ToString() == customerId)
                return new CustomerErasureAcceptedDto
                {
                    RequestId = existing.RequestId,
                    Status = existing.Status.ToString(),
                    EstimatedCompletionUtc = existing.EstimatedCompletionUtc
                };
            throw new TorroZoException("requestId is already used for another customer.", "REQUEST_ID_CONFLICT", null, 409);
        }

        if (hardDelete)
        {
            // Any order returned at all is enough to refuse; the count only has to be above zero.
            var orderCount = (await _orderRepo.GetByCustomerIdAsync(customerId, 1, 1)).Count;
            if (orderCount > 0)
            {
                // The audit write is waited on for at most five seconds; a timeout makes Wait
                // return false and the 409 is still thrown.
                _auditService.LogAsync(AuditCategory, "customer.erasure.hard_delete_rejected", "customer",
                    customerId, action: "hard_delete_rejected", success: false,
                    errorMessage: "Customer has associated orders — financial records are retained per Art. 6(1)(c)/(f).",
                    newValues: JsonSerializer.Serialize(new { customerId, reason = "has_orders" }))
                    .Wait(TimeSpan.FromSeconds(5));
                throw new TorroZoException("Cannot hard-delete: customer has associated orders.", "HARD_DELETE_WITH_ORDERS", null, 409);
            }
        }

        // hardDelete is not stored on the job; it only gates the order check above and appears in
        // the audit entry. The estimate is 30 days after creation.
        var job = new CustomerErasureJob
        {
            RequestId = requestId,
            CustomerId = new DbObjectId(customerId),
            RequestedBy = requestedBy,
            LegalBasis = legalBasis,
            // The tenant captured from the ambient request context above is stored
            // explicitly on the persisted job.
            Region = capturedTenantId,
            Status = ErasureJobStatus.Queued,
            EstimatedCompletionUtc = DateTime.UtcNow.AddDays(30)
        };

        // The job must be persisted before the background run starts, because ExecuteErasureAsync
        // reloads it by id.
        if (!await _jobRepo.CreateAsync(job))
            throw new TorroZoException("Could not create erasure job.", "JOB_CREATION_FAILED", null, 500);

        _auditService.LogAsync(AuditCategory, "customer.erasure.requested", "customer", customerId,
            action: "erasure_requested", success: true,
            newValues: JsonSerializer.Serialize(new { requestId, customerId, legalBasis, hardDelete, requestedBy }))
            .Wait(TimeSpan.FromSeconds(5));

        _logger.LogInformation("Erasure job created: {RequestId} for customer {CustomerId} (hardDelete={HardDelete})", requestId, customerId, hardDelete);

        // Runs detached with CancellationToken.None and the tenant captured above, outside the
        // request's ambient scope; the response returns without waiting and failures here are only
        // logged.
        _ = Task.Run(async () =>
        {
            try { await ExecuteErasureAsync(job.Id.ToString(), capturedTenantId, CancellationToken.None, requestId); }
            catch (Exception ex) { _logger.LogError(ex, "Erasure job {RequestId} failed unexpectedly", requestId); }
        });

        return new CustomerErasureAcceptedDto
        {
            RequestId = job.RequestId,
            Status = "queued",
            EstimatedCompletionUtc = job.EstimatedCompletionUtc
        };
    }

    /// <summary>
    /// Returns null when the request id is unknown or belongs to another customer, so both cases
    /// look the same to the caller.
    /// </summary>
    public async Task<CustomerErasureStatusDto?> GetErasureStatusAsync(string customerId, string requestId, CancellationToken cancellationToken = default)
    {
        var job = await _jobRepo.GetByRequestIdAsync(requestId);
        if (job == null || job.CustomerId.ToString() != customerId)
            return null;

        return new CustomerErasureStatusDto
        {
            RequestId = job.RequestId,
            CustomerId = job.CustomerId.ToString(),
            Status = job.Status.ToString(),
            ProgressPercent = job.ProgressPercent,
            FailedSteps = job.FailedSteps,
            Steps = job.Steps.Select(s => new ErasureStepDto
            {
                Step = s.Step,
                Success = s.Success,
                Error = s.Error,
                AtUtc = s.AtUtc
            }).ToList(),
            CreatedAtUtc = job.CreatedAtUtc,
            CompletedAtUtc = job.CompletedAtUtc,
            OriginAuthNotificationFailed = job.OriginAuthNotificationFailed
        };
    }

    // Callers without an ambient tenant scope pass the persisted job's Region
    // explicitly as tenantId.
    public async Task ExecuteErasureAsync(
        string jobId,
        string? tenantId = null,
        CancellationToken cancellationToken = default,
        string? requestId = null)
    {
        if (string.IsNullOrWhiteSpace(jobId))
            throw new TorroZoException("jobId is required.", "INVALID_REQUEST", null, 400);

        // Honor a caller-supplied tenant; otherwise fall back to the ambient context.
        var resolvedTenantId = tenantId ?? _tenantContext.TenantId;

        // Both repositories are bound to the resolved tenant before the job is read; a null tenant
        // is bound as the empty string.
        _customerRepo.BindTenant(resolvedTenantId ?? string.Empty);
        _jobRepo.BindTenant(resolvedTenantId ?? string.Empty);

        var job = await _jobRepo.GetByIdAsync(jobId);
        if (job == null)
        {
            // Lost-tenant fail-safe: without a tenant scope the job cannot be
            // resolved, so try to mark it Failed instead of leaving it queued.
            string? failedJobRequestId = null;
            // The fail-safe is only tried when no tenant is present; with a tenant present, a
            // missing job is just logged and reported as 404.
            if (!TenantScopeValue.IsPresent(resolvedTenantId))
            {
                try
                {
                    // Returns the request id of the job it marked Failed, or null when none was
                    // marked; its exceptions are logged rather than rethrown.
                    failedJobRequestId = await _jobRepo.MarkLostTenantJobFailedAsync(jobId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Erasure job {JobId} (request {RequestId}) could not be marked Failed via lost-tenant fail-safe; job may remain Queued",
                        jobId, requestId ?? "<unknown>");
                }
            }

            // When nothing was marked, extra text calling for operator reconciliation is appended
            // to the message template.
            _logger.LogError(
                "Erasure job {JobId} (request {RequestId}) not found under resolved tenant {TenantId}; lost-tenant fail-safe result: {MarkedFailed}" +
                (failedJobRequestId == null ? " — operator reconciliation required (BUG-096); enqueue boundary must persist tenant proof for background re-binding." : string.Empty),
                jobId, requestId ?? "<unknown>", resolvedTenantId ?? "<null>",
                failedJobRequestId == null ? "not_marked" : "marked_failed requestId=" + failedJobRequestId);
            throw new TorroZoException("Erasure job not found.", "ERASURE_JOB_NOT_FOUND", null, 404);
        }

        // ExecuteErasureAsync is public and can be invoked with only a job id, so the tenant
        // ownership check from InitiateErasureAsync is repeated against the resolved tenant.
        var customer = await _customerRepo.GetByIdAsync(job.CustomerId.ToString());
        if (customer == null || customer.Region != resolvedTenantId)
        {
            // Fail safe — never mutate outside the requesting tenant.
            job.Status = ErasureJobStatus.Failed;
            job.CompletedAtUtc = DateTime.UtcNow;
            job.FailedSteps.Add("resolve_customer");
            job.Steps.Add(new ErasureStepResult
            {
                Step = "resolve_customer",
                Success = false,
                Error = "Customer not found for the requesting tenant.",
                AtUtc = DateTime.UtcNow
            });
            await _jobRepo.UpdateAsync(job);

            _logger.LogError(
                "Erasure job {RequestId} failed safe: customer {CustomerId} not found for tenant {TenantId}",
                job.RequestId, job.CustomerId, resolvedTenantId ?? "<null>");
            throw new TorroZoException("Customer not found.", "CUSTOMER_NOT_FOUND", null, 404);
        }

        job.Status = ErasureJobStatus.Processing;
        job.StartedAtUtc = DateTime.UtcNow;
        await _jobRepo.UpdateAsync(job);
        var originalEmail = customer.Email;

        try
        {
            // Step 1: Anonymize PII
            await StepAsync(job, "anonymize_pii", async () =>
            {
                // Captured before Email is overwritten, because the by-email cache entry is keyed
                // by the original address; for a customer stored as a@b the key is built from a@b,
                // not from deleted-<id>@…
                var preErasureEmail = customer.Email;
                customer.FirstName = "Deleted User";
                customer.LastName = string.Empty;
                // The replacement address is built from the customer id, so each erased customer
                // gets a distinct address.
                customer.Email = $"deleted-{customer.Id}@anonymous.nexus";
                customer.Phone = null;
                customer.Address = null;
                customer.PasswordHash = string.Empty;
                customer.DeletedAt = DateTime.UtcNow;
                customer.LastErasureRequestId = job.RequestId;
                customer.Status = EntityStatus.Deleted;
                if (!await _customerRepo.UpdateAsync(customer))
                    throw new TorroZoException("Customer update returned false.", "UPDATE_FAILED", null, 500);

                // Evict the cached read-path shapes that still hold the pre-erasure
                // customer projection; a failed eviction fails the step.
                await EvictCustomerCacheAsync(job, resolvedTenantId, customer, preErasureEmail);
            });

            // Step 2: Withdraw consents
            await StepAsync(job, "withdraw_consents", async () =>
            {
                // Preferences may be null; it is created so the opt-out can be stored.
                customer.Preferences ??= new CustomerPreferences();
                customer.Preferences.NewsletterOptIn = false;
                if (!await _customerRepo.UpdateAsync(customer))
                    throw new TorroZoException("Preferences update returned false.", "UPDATE_FAILED", null, 500);
            });

            // Step 3: Revoke sessions (logged only)
            await StepAsync(job, "revoke_sessions_and_mfa", async () =>
            {
                // This step only writes a log line; it revokes nothing.
                _logger.LogInformation("Session/MFA revocation intended for customer {CustomerId}", customer.Id);
            });

            // Step 4: Notify Origin Auth (non-blocking — failure logged, not fatal)
            await StepAsync(job, "notify_origin_auth", async () =>
            {
                // Catching everything means StepAsync always records this step as successful; the
                // failure shows instead through OriginAuthNotificationFailed and FailedSteps.
                try
                {
                    // At this point customer.Email already holds the anonymised address set in
                    // step one, so the address captured before step one is sent.
                    await NotifyOriginAuthAsync(originalEmail, job.RequestId);
                }
                catch (Exception ex)
                {
                    job.OriginAuthNotificationFailed = true;
                    job.FailedSteps.Add("notify_origin_auth");
                    _logger.LogWarning(ex, "Origin Auth notification failed for erasure {RequestId}; job continues", job.RequestId);
                }
            });

            // Completed is set even when the notification failed; only the audit success flag
            // below reflects FailedSteps.
            job.Status = ErasureJobStatus.Completed;
            job.CompletedAtUtc = DateTime.UtcNow;
            job.ProgressPercent = 100;
            await _jobRepo.UpdateAsync(job);

            // success is true only when FailedSteps is empty.
            _auditService.LogAsync(AuditCategory, "customer.erasure.completed", "customer", customer.Id.ToString(),
                action: "erasure_completed", success: job.FailedSteps.Count == 0,
                newValues: JsonSerializer.Serialize(new { requestId = job.RequestId, customerId = customer.Id.ToString(), failedSteps = job.FailedSteps }))
                .Wait(TimeSpan.FromSeconds(5));

            _logger.LogInformation("Erasure completed for customer {CustomerId}, request {RequestId}", customer.Id, job.RequestId);
        }
        catch (Exception)
        {
            // Any exception, including the TorroZoException rethrown by StepAsync, reaches this
            // handler, which marks the job Failed and rethrows.
            job.Status = ErasureJobStatus.Failed;
            job.CompletedAtUtc = DateTime.UtcNow;
            await _jobRepo.UpdateAsync(job);
            throw;
        }
    }

    private async Task EvictCustomerCacheAsync(
        CustomerErasureJob job,
        string tenantId,
        Customer customer,
        string preErasureEmail)
    {
        // The segment is built from the tenant id and the parameter name, and it is used in all
        // three keys below.
        var tenantSegment = CacheTenantSegment.From(tenantId, nameof(tenantId));

        var byIdKey = CacheKeys.CustomerByIdKey(tenantSegment, customer.Id.ToString());
        string? byEmailKey = null;
        // An empty normalised e-mail means no by-email entry could exist, so that key is skipped.
        var normEmail = CacheKeys.NormalizeCustomerEmail(preErasureEmail);
        if (normEmail.Length > 0)
        {
            byEmailKey = CacheKeys.CustomerByEmailKey(tenantSegment, normEmail);
        }
        else
        {
            _logger.LogDebug(
                "Erasure job {JobId}: customer {CustomerId} has no stored e-mail; skipping the e-mail cache shape",
                job.Id, customer.Id);
        }

        // The dashboard key covers the whole tenant, not just this customer, since the recent
        // orders list may contain the erased customer.
        var dashboardRecentOrdersKey = CacheKeys.DashboardRecentOrdersKey(tenantSegment);

        try
        {
            // Removals run one after another; the first failure skips the rest, is logged with the
            // keys and rethrown, which fails the anonymize_pii step.
            await _cacheService.RemoveAsync(byIdKey);
            if (byEmailKey != null)
            {
                // Keyed by the pre-erasure e-mail this customer was cached under.
                await _cacheService.RemoveAsync(byEmailKey);
            }
            await _cacheService.RemoveAsync(dashboardRecentOrdersKey);
            // CustomerService caches the customer under the untenanted keys.
            await _cacheService.RemoveAsync(CacheKeys.CustomerByIdKey(customer.Id.ToString()));
            await _cacheService.RemoveAsync(CacheKeys.CustomerByEmailKey(preErasureEmail));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Erasure cache eviction FAILED for customer {CustomerId} (job {JobId}, request {RequestId}); the pre-erasure projection may be served from cache until TTL expiry. byIdKey={ByIdKey} emailShape={HasEmailShape}",
                customer.Id, job.Id, job.RequestId, byIdKey, byEmailKey != null);
            throw;
        }
    }

    private async Task StepAsync(CustomerErasureJob job, string step, Func<Task> action)
    {
        // The start time is used as AtUtc for both the success and the failure entry.
        var started = DateTime.UtcNow;
        try
        {
            await action();
            job.Steps.Add(new ErasureStepResult { Step = step, Success = true, AtUtc = started });
            // Progress comes from the total number of recorded steps; a count not in StepProgress
            // leaves the previous percent unchanged.
            job.ProgressPercent = StepProgress.TryGetValue(job.Steps.Count, out var p) ? p : job.ProgressPercent;
            await _jobRepo.UpdateAsync(job);
        }
        catch (Exception ex)
        {
            // The failure is recorded and persisted before the wrapped exception is thrown; the
            // wrapper keeps the original message.
            job.Steps.Add(new ErasureStepResult { Step = step, Success = false, Error = ex.Message, AtUtc = started });
            job.FailedSteps.Add(step);
            await _jobRepo.UpdateAsync(job);
            throw new TorroZoException($"Erasure step '{step}' failed: {ex.Message}", "ERASURE_STEP_FAILED", null, 500);
        }
    }

    private async Task NotifyOriginAuthAsync(string customerEmail, string requestId)
    {
        // The request below uses a relative path, so it relies on the base address configured for
        // the named "OriginAuth" client.
        var client = _httpClientFactory.CreateClient("OriginAuth");
        // The body and its timestamp are built once and reused for every attempt.
        var request = new { action = "customer_erasure", email = customerEmail, requestId, timestamp = DateTime.UtcNow };
        var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");

        HttpResponseMessage? response = null;
        Exception? lastException = null;
        // Three attempts: a non-success status is turned into an InvalidOperationException
        // carrying the status code, and HttpRequestException and TaskCanceledException (timeouts)
        // are retried; any other exception leaves the loop at once.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                response = await client.PostAsync("/v1.0/security/gdpr", content);
                if (response.IsSuccessStatusCode) return;
                lastException = new InvalidOperationException($"Origin Auth returned {(int)response.StatusCode}");
            }
            catch (HttpRequestException ex) { lastException = ex; }
            catch (TaskCanceledException ex) { lastException = ex; }

            if (attempt < 3)
                await Task.Delay(OriginAuthRetryDelay);
        }

        // After three failed attempts, lastException holds the error from the final attempt, and
        // that is what is thrown.
        throw lastException ?? new InvalidOperationException("Origin Auth notification failed after retries");
    }
}
