/*
 * Provides storage for the Apex integration: merchant payment setups, links between our entities
 * and Apex's, idempotency keys and webhook dead letters. A setup carries its tenant in Region; the
 * plain calls compare that value with the current tenant, and the ForSystem calls skip the check.
 * Creating a setup and recording an idempotency key each hold a static lock around a check
 * followed by a write, so two calls in the same process cannot both pass the check; a static lock
 * does not reach other processes.
 */
using TorroZo.Biz.Apex;
using TorroZo.Common.Security;

namespace TorroZo.Data.Platform;

/// <summary>
/// Merchant payment setups. The plain calls see only the current tenant's setups (all of them when
/// no tenant is known); the <c>ForSystem</c> calls see every tenant's.
/// </summary>
public interface IMerchantPaymentSetupRepository
{
    Task<MerchantPaymentSetupRequest?> GetByIdAsync(string id);
    Task<MerchantPaymentSetupRequest?> GetLatestByMerchantAsync(string merchantId);
    Task<MerchantPaymentSetupRequest?> GetLatestByMerchantForSystemAsync(string merchantId);
    Task<MerchantPaymentSetupRequest?> GetByApexMerchantIdForSystemAsync(string apexMerchantId);
    /// <summary>Stores a new setup for the current tenant; null when the merchant already has one in flight.</summary>
    Task<MerchantPaymentSetupRequest?> CreateAsync(MerchantPaymentSetupRequest setup);
    Task<bool> ReplaceAsync(MerchantPaymentSetupRequest setup);
    Task<bool> ReplaceForSystemAsync(MerchantPaymentSetupRequest setup);
    /// <summary>Setups with no Apex outcome yet (queued, or left Pending/Validating) untouched since the cutoff, oldest first.</summary>
    Task<IEnumerable<MerchantPaymentSetupRequest>> GetResumableForSystemAsync(DateTime cutoff, int limit);
}

public class MerchantPaymentSetupRepository(PlatformDb db, ITenantContext tenantContext)
    : PlatformRepository<MerchantPaymentSetupRequest>(db), IMerchantPaymentSetupRepository
{
    /// <summary>
    /// Static, so one lock serves every instance of this repository in the process and serializes
    /// the in-flight check with the insert.
    /// </summary>
    private static readonly SemaphoreSlim CreateLock = new(1, 1);

    /// <summary>
    /// Hides the base lookup; a setup from another tenant comes back as null, just like a missing
    /// one.
    /// </summary>
    public new async Task<MerchantPaymentSetupRequest?> GetByIdAsync(string id)
        => await base.GetByIdAsync(id) is { } setup && InTenant(setup) ? setup : null;

    public Task<MerchantPaymentSetupRequest?> GetLatestByMerchantAsync(string merchantId)
    {
        var tenant = tenantContext.TenantId;
        return Latest(s => s.MerchantId == merchantId && (string.IsNullOrEmpty(tenant) || s.Region == tenant));
    }

    public Task<MerchantPaymentSetupRequest?> GetLatestByMerchantForSystemAsync(string merchantId)
        => Latest(s => s.MerchantId == merchantId);

    /// <summary>
    /// Searches across all tenants; when several setups share the Apex merchant id, the most
    /// recently created one is returned.
    /// </summary>
    public Task<MerchantPaymentSetupRequest?> GetByApexMerchantIdForSystemAsync(string apexMerchantId)
        => Latest(s => s.ApexMerchantId == apexMerchantId);

    public new async Task<MerchantPaymentSetupRequest?> CreateAsync(MerchantPaymentSetupRequest setup)
    {
        // Awaited before the try, so the Release in finally runs only after the wait has
        // succeeded.
        await CreateLock.WaitAsync();
        try
        {
            // Any non-terminal setup for the same merchant blocks the new one whatever its tenant,
            // because this check has no region condition.
            if (await Db.GetQuery<MerchantPaymentSetupRequest>().Where(s => s.MerchantId == setup.MerchantId && !s.Terminal).FetchAsync() != null)
                return null;
            // Keeps a region the caller has already set, and otherwise fills in the current
            // tenant, which may itself be null.
            setup.Region ??= tenantContext.TenantId;
            return await base.CreateAsync(setup);
        }
        finally
        {
            CreateLock.Release();
        }
    }

    /// <summary>
    /// A setup outside the current tenant is refused with false before anything is written; the
    /// region checked is the one on the passed object, not the stored one.
    /// </summary>
    public async Task<bool> ReplaceAsync(MerchantPaymentSetupRequest setup)
        => InTenant(setup) && await ReplaceForSystemAsync(setup);

    public Task<bool> ReplaceForSystemAsync(MerchantPaymentSetupRequest setup)
    {
        // The modification time is stamped even when the update then reports false.
        setup.ModifiedOnUtc = DateTime.UtcNow;
        return UpdateAsync(setup);
    }

    /// <summary>
    /// For setups never modified, CreatedOnUtc stands in for ModifiedOnUtc in both the cutoff test
    /// and the order, so a setup created an hour before the cutoff and never changed is picked.
    /// Setups that already have a provisioning request id are left out.
    /// </summary>
    public async Task<IEnumerable<MerchantPaymentSetupRequest>> GetResumableForSystemAsync(DateTime cutoff, int limit)
        => await Db.GetQuery<MerchantPaymentSetupRequest>()
            .Where(s => !s.Terminal && s.ProvisioningRequestId == null
                        && (s.QueuedForResume || s.State == MerchantProvisioningState.Pending || s.State == MerchantProvisioningState.Validating)
                        && (s.ModifiedOnUtc ?? s.CreatedOnUtc) <= cutoff)
            .OrderBy(s => s.ModifiedOnUtc ?? s.CreatedOnUtc).Take(limit).ToListAsync();

    /// <summary>
    /// When no tenant is known every setup passes; otherwise the setup's region must equal the
    /// tenant id exactly.
    /// </summary>
    private bool InTenant(MerchantPaymentSetupRequest setup)
        => string.IsNullOrEmpty(tenantContext.TenantId) || setup.Region == tenantContext.TenantId;

    /// <summary>
    /// Sorting newest first and fetching one yields the most recently created match.
    /// </summary>
    private Task<MerchantPaymentSetupRequest?> Latest(System.Linq.Expressions.Expression<Func<MerchantPaymentSetupRequest, bool>> filter)
        => Db.GetQuery<MerchantPaymentSetupRequest>().Where(filter).OrderByDescending(s => s.CreatedOnUtc).FetchAsync();
}

/// <summary>Links between our entities and Apex's; one link per entity on each side.</summary>
public interface IApexXrefRepository
{
    /// <summary>Stores the link, or refreshes it when the same pair is stored; a conflict when either side is linked elsewhere.</summary>
    Task<ApexXrefUpsertResult> UpsertAsync(ApexXref xref);
    Task<ApexXref?> GetByNexusEntityAsync(ApexXrefEntityKind kind, string nexusEntityId);
    Task<ApexXref?> GetByApexEntityAsync(ApexXrefEntityKind kind, string apexEntityId);
    Task MarkDriftAsync(string id, string? reason, DateTime atUtc);
    Task MarkReconciledAsync(string id, DateTime atUtc);
}

public class ApexXrefRepository(PlatformDb db) : PlatformRepository<ApexXref>(db), IApexXrefRepository
{
    /// <summary>
    /// Looks the link up from both sides before writing anything.
    /// </summary>
    public async Task<ApexXrefUpsertResult> UpsertAsync(ApexXref xref)
    {
        var byNexus = await GetByNexusEntityAsync(xref.EntityKind, xref.NexusEntityId);
        var byApex = await GetByApexEntityAsync(xref.EntityKind, xref.ApexEntityId);
        // For example, our entity A is already linked to Apex X while the new link says A to Y;
        // nothing is written and the message names both Apex ids.
        if (byNexus != null && byNexus.ApexEntityId != xref.ApexEntityId)
            return new(ApexXrefUpsertStatus.Conflict,
                $"{xref.EntityKind} {xref.NexusEntityId} is already linked to Apex {byNexus.ApexEntityId}, not {xref.ApexEntityId}.");
        // The mirror case: Apex X is already linked to our entity B rather than the one in the new
        // link.
        if (byApex != null && byApex.NexusEntityId != xref.NexusEntityId)
            return new(ApexXrefUpsertStatus.Conflict,
                $"Apex {xref.EntityKind} {xref.ApexEntityId} is already linked to {byApex.NexusEntityId}, not {xref.NexusEntityId}.");
        // Getting here with no link for our entity means the Apex side is free as well, since a
        // link to it from this entity would have been found by the first lookup.
        if (byNexus == null)
        {
            await CreateAsync(xref);
            return new(ApexXrefUpsertStatus.Inserted);
        }

        // The same pair is already stored, so the new object takes over the stored id and creation
        // times, and the update replaces that record instead of adding another.
        xref.Id = byNexus.Id;
        xref.CreatedAtUtc = byNexus.CreatedAtUtc;
        xref.CreatedOnUtc = byNexus.CreatedOnUtc;
        // These three fields keep their stored values when the incoming link leaves them null;
        // every other field takes the incoming value.
        xref.ProvisioningRequestId ??= byNexus.ProvisioningRequestId;
        xref.StatusUrl ??= byNexus.StatusUrl;
        xref.LastReconciledAtUtc ??= byNexus.LastReconciledAtUtc;
        await UpdateAsync(xref);
        return new(ApexXrefUpsertStatus.Updated);
    }

    public Task<ApexXref?> GetByNexusEntityAsync(ApexXrefEntityKind kind, string nexusEntityId)
        => Db.GetQuery<ApexXref>().Where(x => x.EntityKind == kind && x.NexusEntityId == nexusEntityId).FetchAsync();

    public Task<ApexXref?> GetByApexEntityAsync(ApexXrefEntityKind kind, string apexEntityId)
        => Db.GetQuery<ApexXref>().Where(x => x.EntityKind == kind && x.ApexEntityId == apexEntityId).FetchAsync();

    public Task MarkDriftAsync(string id, string? reason, DateTime atUtc)
        => ChangeAsync(id, x =>
        {
            x.CorrelationStatus = ApexXrefCorrelationStatus.Drift;
            x.DriftReason = reason;
            x.UpdatedAtUtc = atUtc;
        });

    /// <summary>
    /// The chained assignment sets the reconciled time and the updated time to the same instant.
    /// </summary>
    public Task MarkReconciledAsync(string id, DateTime atUtc)
        => ChangeAsync(id, x => x.LastReconciledAtUtc = x.UpdatedAtUtc = atUtc);

    /// <summary>
    /// An unknown id is ignored: neither mark writes anything or raises an error.
    /// </summary>
    private async Task ChangeAsync(string id, Action<ApexXref> change)
    {
        if (await GetByIdAsync(id) is not { } xref)
            return;
        change(xref);
        await UpdateAsync(xref);
    }
}

/// <summary>Keys seen per scope, each until its time to live runs out.</summary>
public interface IApexIdempotencyRepository
{
    Task<ApexIdempotencyRecordOutcome> TryRecordAsync(string scope, string key, TimeSpan ttl, string payloadHash);
}

public class ApexIdempotencyRepository(PlatformDb db) : PlatformRepository<ApexIdempotencyRecord>(db), IApexIdempotencyRepository
{
    /// <summary>
    /// One static lock, shared by all instances, makes the read, delete and insert below one step
    /// for calls within this process.
    /// </summary>
    private static readonly SemaphoreSlim RecordLock = new(1, 1);

    public async Task<ApexIdempotencyRecordOutcome> TryRecordAsync(string scope, string key, TimeSpan ttl, string payloadHash)
    {
        await RecordLock.WaitAsync();
        try
        {
            var now = DateTime.UtcNow;
            var seen = await Db.GetQuery<ApexIdempotencyRecord>()
                .Where(r => r.Scope == scope && r.Key == key && r.ExpiresAtUtc > now).FetchAsync();
            if (seen != null)
                return seen.PayloadHash == payloadHash ? ApexIdempotencyRecordOutcome.Duplicate : ApexIdempotencyRecordOutcome.Conflicting;
            // Removes any expired record for this scope and key first, so old records for the pair
            // do not pile up.
            await Db.GetQuery<ApexIdempotencyRecord>().Where(r => r.Scope == scope && r.Key == key).DeleteAsync();
            // The expiry is now plus the ttl, so a one-day ttl keeps the key for 24 hours from
            // this call.
            await CreateAsync(new ApexIdempotencyRecord { Scope = scope, Key = key, PayloadHash = payloadHash, ExpiresAtUtc = now + ttl });
            return ApexIdempotencyRecordOutcome.Recorded;
        }
        finally
        {
            RecordLock.Release();
        }
    }
}

/// <summary>Webhook deliveries parked for an operator.</summary>
public interface IApexWebhookDeadLetterRepository
{
    Task CreateAsync(ApexWebhookDeadLetter deadLetter);
    /// <summary>The newest unresolved dead letters, at most <paramref name="limit"/>.</summary>
    Task<List<ApexWebhookDeadLetter>> ListUnresolvedAsync(int limit);
}

public class ApexWebhookDeadLetterRepository(PlatformDb db) : PlatformRepository<ApexWebhookDeadLetter>(db), IApexWebhookDeadLetterRepository
{
    /// <summary>
    /// The explicit implementation forwards to the base create; the stored entity it yields is not
    /// passed back through the interface.
    /// </summary>
    Task IApexWebhookDeadLetterRepository.CreateAsync(ApexWebhookDeadLetter deadLetter) => CreateAsync(deadLetter);

    /// <summary>
    /// Ordered newest first by creation time, so when there are more unresolved letters than the
    /// limit the oldest are left out.
    /// </summary>
    public Task<List<ApexWebhookDeadLetter>> ListUnresolvedAsync(int limit)
        => Db.GetQuery<ApexWebhookDeadLetter>().Where(d => !d.Resolved).OrderByDescending(d => d.CreatedAtUtc).Take(limit).ToListAsync();
}
