using TorroZo.Biz.Finance;
using MongoDB.Driver;
using TorroZo.Common.Security;

namespace TorroZo.Data.Platform;

/// <summary>
/// The commission records of promoted products, within the current tenant: counters change only
/// through the atomic settlement and escalation writes, and derived rates through a write guarded on
/// those counters. Without a tenant nothing is read or written (null).
/// </summary>
public interface ICommissionStateRepository
{
    Task<CommissionSaleState?> GetAsync(string productId, string variantId);

    /// <summary>Counts one settled sale (resetting the counters first when the record has gone inactive) and returns the record.</summary>
    Task<CommissionSaleState?> RecordSettlementAsync(DbObjectId productId, string variantId, PromotionSaleAudience audience, DateTime occurredAtUtc);

    /// <summary>Counts an escalation event once per order and event type (resetting the counters first when the record has gone inactive).</summary>
    Task<CommissionEscalationRecordResult?> RecordEscalationEventAsync(DbObjectId productId, string variantId, DbObjectId orderId,
        CommissionEscalationEventType eventType, DateTime occurredAtUtc);

    /// <summary>Writes the derived rate when the stored counters are still those it was computed from; false otherwise.</summary>
    Task<bool> TryUpdateDerivedAsync(CommissionDerivedRateUpdate update);
}

public class CommissionStateRepository(PlatformDb db, ITenantContext tenantContext)
    : PlatformRepository<CommissionSaleState>(db), ICommissionStateRepository
{
    /// <summary>Serialises the counter writes, so that each read-change-write of a record is atomic.</summary>
    private static readonly SemaphoreSlim CounterWrites = new(1, 1);

    public async Task<CommissionSaleState?> GetAsync(string productId, string variantId)
        => tenantContext.TenantId is { Length: > 0 } tenant && DbObjectId.TryParse(productId, out var id)
            ? await FindAsync(tenant, id, variantId)
            : null;

    public Task<CommissionSaleState?> RecordSettlementAsync(DbObjectId productId, string variantId, PromotionSaleAudience audience,
        DateTime occurredAtUtc)
        => ChangeCountersAsync(productId, variantId, occurredAtUtc, state =>
        {
            state.DecaySteps++;
            state.HasB2cAudience |= audience == PromotionSaleAudience.B2c;
            state.HasB2bAudience |= audience == PromotionSaleAudience.B2b;
            return true;
        });

    public async Task<CommissionEscalationRecordResult?> RecordEscalationEventAsync(DbObjectId productId, string variantId,
        DbObjectId orderId, CommissionEscalationEventType eventType, DateTime occurredAtUtc)
    {
        var recorded = false;
        var state = await ChangeCountersAsync(productId, variantId, occurredAtUtc, state =>
        {
            var key = $"{orderId}:{eventType}";
            if (state.EscalationKeys.Contains(key))
                return false;
            state.EscalationKeys.Add(key);
            state.EscalationEventCount++;
            state.EscalationCycleEventCount++;
            return recorded = true;
        });
        return state == null ? null : new CommissionEscalationRecordResult(recorded, state);
    }

    public async Task<bool> TryUpdateDerivedAsync(CommissionDerivedRateUpdate update)
    {
        if (tenantContext.TenantId is not { Length: > 0 } tenant)
            return false;
        var changed = await Db.GetQuery<CommissionSaleState>()
            .Where(s => s.Region == tenant && s.ProductId == update.ProductId && s.VariantId == update.VariantId
                        && s.DecaySteps == update.DecaySteps && s.EscalationEventCount == update.EscalationEventCount
                        && s.EscalationCycleEventCount == update.EscalationCycleEventCount)
            .UpdateAsync(u =>
            {
                var set = u.Set(s => s.HasB2cAudience, update.HasB2cAudience).Set(s => s.HasB2bAudience, update.HasB2bAudience)
                    .Set(s => s.AppliedCapRate, update.AppliedCapRate).Set(s => s.EscalationPremium, update.EscalationPremium)
                    .Set(s => s.AppliedRate, update.AppliedRate).Set(s => s.LastEvaluatedAt, update.EvaluatedAtUtc);
                return update.InitialRate is { } initialRate ? set.Set(s => s.InitialRate, initialRate) : set;
            });
        return changed > 0;
    }

    private Task<CommissionSaleState?> FindAsync(string tenant, DbObjectId productId, string variantId)
        => Db.GetQuery<CommissionSaleState>()
            .Where(s => s.Region == tenant && s.ProductId == productId && s.VariantId == variantId).FetchAsync();

    /// <summary>
    /// Applies <paramref name="change"/> to the tenant's record (new when there is none), first resetting the
    /// decay and cycle counters of an inactive record; when the change does not count, the record stays as stored.
    /// </summary>
    private async Task<CommissionSaleState?> ChangeCountersAsync(DbObjectId productId, string variantId, DateTime occurredAtUtc,
        Func<CommissionSaleState, bool> change)
    {
        if (tenantContext.TenantId is not { Length: > 0 } tenant)
            return null;
        await CounterWrites.WaitAsync();
        try
        {
            var state = await FindAsync(tenant, productId, variantId);
            var isNew = state == null;
            state ??= new CommissionSaleState { Region = tenant, ProductId = productId, VariantId = variantId };
            if (CommissionStateMachine.IsInactive(state.LastActivityAt, occurredAtUtc))
                (state.DecaySteps, state.EscalationCycleEventCount) = (0, 0);
            if (!change(state))
                return await FindAsync(tenant, productId, variantId);
            state.LastActivityAt = occurredAtUtc;
            if (isNew)
                await CreateAsync(state);
            else
                await UpdateAsync(state);
            return state;
        }
        finally
        {
            CounterWrites.Release();
        }
    }
}
