/*
 * Posts a tenant's handling fee at most once per tenant, event type and subject, and can reverse
 * it. PostFeeAsync validates the ids and first asks the posting repository whether the charge
 * already exists. It then loads the tenant's active schedule, or a default schedule in GBP, takes
 * the first rule for the event and resolves its amount through ComputeAmount before creating the
 * posting. Three different cases all return null: the charge is already posted, there is no
 * chargeable amount, or a concurrent post won. ReverseFeeAsync hands its arguments straight to the
 * posting repository.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Shipping;
using TorroZo.Common.Platform.Tenancy;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Shipping;

/// <summary>
/// Book-to-book handling-fee engine (BR-16-004b, BR-16-051a). Applies a tenant's composed
/// schedule at each transactional event — order acceptance, shipment creation, return
/// initiation, return rejection. The charge resolves as a fixed amount or a percentage of the
/// supplied base, floored and capped; a rule with no usable amount resolves to no charge.
/// </summary>
/// <remarks>
/// Posting is best-effort per event — a caller that surfaces a posting failure to the platform
/// operator must not fail the customer's transactional outcome — and naturally idempotent per
/// <c>(tenant, event, subject)</c> (re-posting yields no duplicate charge). Tenant-scoped (BR-07).
/// </remarks>
public class HandlingFeeService : IScopedService
{
    private readonly IHandlingFeeScheduleRepository _scheduleRepository;
    private readonly IHandlingFeePostingRepository _postingRepository;
    private readonly ILogger<HandlingFeeService> _logger;

    public HandlingFeeService(
        IHandlingFeeScheduleRepository scheduleRepository,
        IHandlingFeePostingRepository postingRepository,
        ILogger<HandlingFeeService> logger)
    {
        _scheduleRepository = scheduleRepository;
        _postingRepository = postingRepository;
        _logger = logger;
    }

    /// <summary>
    /// Post the tenant's handling fee for an event. Returns the posted charge, or
    /// <c>null</c> when the event has no chargeable rule (or the charge is already posted).
    /// <paramref name="percentageBase"/> is the transaction amount a percentage rule charges on
    /// (the order / shipment amount); a percentage rule with no usable base posts nothing.
    /// </summary>
    public async Task<HandlingFeePosting?> PostFeeAsync(
        string tenantId,
        HandlingFeeEventType eventType,
        string subjectId,
        decimal? percentageBase = null)
    {
        if (!TenantScopeValue.IsPresent(tenantId))
        {
            throw new ArgumentException("Tenant id is required", nameof(tenantId));
        }

        if (string.IsNullOrWhiteSpace(subjectId))
        {
            throw new ArgumentException("Subject id is required", nameof(subjectId));
        }

        // Idempotency (BR-16-051a): already posted for this (tenant, event, subject).
        if (await _postingRepository.GetAsync(tenantId, eventType, subjectId) is not null)
        {
            _logger.LogDebug(
                "Handling fee {EventType} for {SubjectId} already posted; skipping (BR-16-051a idempotency)",
                eventType, subjectId);
            return null;
        }

        // With no active schedule the tenant still gets the default schedule's rules, in GBP,
        // rather than no rules at all.
        var schedule = await _scheduleRepository.GetActiveAsync(tenantId)
            ?? HandlingFeeSchedule.CreateRatifiedDefault(tenantId, "GBP");

        // Only the first rule for the event type counts; a later duplicate rule for the same event
        // is ignored.
        var rule = schedule.Rules.FirstOrDefault(r => r.EventType == eventType);
        // ComputeAmount accepts a null rule and returns null, so it can run before the rule check
        // below.
        var amount = ComputeAmount(rule, percentageBase);
        // ComputeAmount returns a fixed rule amount of zero or below unchanged, and this check
        // stops it, so such a rule posts nothing.
        if (rule is null || !amount.HasValue || amount.Value <= 0m)
        {
            _logger.LogDebug(
                "No chargeable handling-fee rule for {EventType} on tenant {Tenant}; nothing posted",
                eventType, tenantId);
            return null;
        }

        // The posting's currency comes from the matched rule.
        var posting = new HandlingFeePosting
        {
            TenantId = tenantId,
            EventType = eventType,
            SubjectId = subjectId,
            LineItemName = rule.LineItemName,
            Amount = amount.Value,
            Currency = rule.Currency
        };

        // The earlier GetAsync check cannot stop two callers posting at the same moment. A null
        // from CreateAsync is taken to mean the other caller already created the posting.
        var created = await _postingRepository.CreateAsync(posting);
        if (created is null)
        {
            // A concurrent post won the race (the storage-level unique index) — idempotent.
            _logger.LogDebug(
                "Handling fee {EventType} for {SubjectId} was posted concurrently; skipping",
                eventType, subjectId);
            return null;
        }

        _logger.LogInformation(
            "Handling fee posted: {EventType} {Amount} {Currency} for {SubjectId} (tenant {Tenant}) — {LineItem}",
            eventType, created.Amount, created.Currency, subjectId, tenantId, created.LineItemName);
        return created;
    }

    /// <summary>
    /// Reverse a posted charge (a return whose items are returned in resellable condition) —
    /// idempotent; the return line item is removed by the caller.
    /// </summary>
    public Task<bool> ReverseFeeAsync(
        string tenantId,
        HandlingFeeEventType eventType,
        string subjectId)
        => _postingRepository.ReverseAsync(tenantId, eventType, subjectId);

    /// <summary>
    /// Resolve the charge a schedule rule produces on a base amount. A fixed amount wins and is
    /// returned as-is; a percentage charges <c>base × rate</c>, floored at the rule minimum and
    /// capped at the rule maximum. Null / non-positive results mean "no charge". Public for unit
    /// coverage (BR-16-004b worked examples).
    /// </summary>
    public static decimal? ComputeAmount(HandlingFeeRule? rule, decimal? percentageBase)
    {
        if (rule is null)
            return null;

        // A fixed amount short-circuits everything else. It skips base, rate, minimum and maximum,
        // so a rule holding both fixed and percentage settings charges the fixed amount even with
        // no base.
        if (rule.Amount is not null)
            return rule.Amount;

        // A missing, zero or negative base makes a percentage rule charge nothing; the minimum is
        // not used as a fallback.
        if (rule.RatePercent is null || percentageBase is null || percentageBase <= 0m)
            return null;

        // The base is multiplied by RatePercent as stored, with no further scaling.
        var amount = percentageBase.Value * rule.RatePercent.Value;
        // The floor is applied before the cap, so when a rule's minimum exceeds its maximum the
        // maximum wins. For example, a product of 4.00 with minimum 6.00 becomes 6.00, and a
        // product of 30.00 with maximum 25.00 becomes 25.00.
        if (rule.MinimumAmount is not null && amount < rule.MinimumAmount.Value)
            amount = rule.MinimumAmount.Value;
        if (rule.MaximumAmount is not null && amount > rule.MaximumAmount.Value)
            amount = rule.MaximumAmount.Value;

        // No rounding happens here; the result keeps whatever precision the multiplication
        // produced.
        return amount;
    }
}
