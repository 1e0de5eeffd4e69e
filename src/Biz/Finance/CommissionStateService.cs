/*
 * Applies promotion-sale settlements and refund or complaint escalation events to a per-product,
 * per-variant commission record, then derives the applied rate from it. Each write path first
 * checks that the sale is a Marketplace promotion sale and parses its ids and enums. It reads the
 * existing record only to detect an inactivity reset, applies the counter change through one
 * atomic repository call, and asks the state machine for a rate decision. It then writes the
 * derived values with bounded retries and finally audits. A null variant id is stored and looked
 * up as the empty string, so both name the same record.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Finance;
using TorroZo.Biz.OmniChannel;
using TorroZo.Biz.Pricing;
using TorroZo.Common.Security;
using TorroZo.Data.Platform;
using TorroZo.DTOs.Finance;

namespace TorroZo.Services.Platform.Biz.Finance;

/// <summary>
/// Commission decay/escalation service (BR-17-005..010) — the tenant-side authoritative
/// orchestrator for the decay counters.
/// </summary>
/// <remarks>
/// <para>
/// <list type="bullet">
///   <item>The authoritative counters are written through the repository's atomic settlement /
///         escalation operations, never a fetch+save round trip; the derived rate/premium/cap is
///         materialised afterwards (INV-96-10).</item>
///   <item>Derived values are best-effort and convergent (BR-19-004): a compute-then-write-guarded
///         write is retried a bounded number of times; if contention never settles, the authoritative
///         counters are already durable and the state recomputes on the next evaluation — the
///         counters themselves are never rolled back on a derived-rate failure.</item>
///   <item>Audit is best-effort and additive (never changes the response contract).</item>
/// </list>
/// </para>
/// </remarks>
public class CommissionStateService : IScopedService
{
    private const string AuditCategory = "Finance";

    /// <summary>
    /// Bounded derived-write attempts (BR-19-004 principle: CAS retry is the natural convergence path
    /// for low-contention shared counters). Non-convergence falls through to recompute-on-next-read.
    /// </summary>
    private const int MaxDerivedWriteAttempts = 5;

    private readonly ICommissionStateRepository _repository;
    private readonly CommissionStateMachine _stateMachine;
    private readonly ILogger<CommissionStateService> _logger;
    private readonly IAuditService _auditService;

    public CommissionStateService(
        ICommissionStateRepository repository,
        CommissionStateMachine stateMachine,
        ILogger<CommissionStateService> logger,
        IAuditService auditService)
    {
        _repository = repository;
        _stateMachine = stateMachine;
        _logger = logger;
        _auditService = auditService;
    }

    public async Task<CommissionSaleStateDto?> GetStateAsync(string productId, string? variantId)
    {
        var state = await _repository.GetAsync(productId, variantId ?? string.Empty);
        // Returns null when no record exists yet for that product and variant.
        return state?.ToDto();
    }

    public async Task<CommissionSettlementResultDto> SettleAsync(CommissionSettlementDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        // The channel check runs before any id or audience parsing, so an ineligible sale is
        // refused with COMMISSION_NOT_PROMOTION_SALE even when its ids are also invalid.
        EnsurePromotionSale(dto.Channel, dto.SubSource);

        if (!DbObjectId.TryParse(dto.ProductId, out var productId))
        {
            throw new TorroZoException("productId must be a valid 24-character hex id.", "INVALID_REQUEST", null, 400);
        }

        var audience = ParseAudience(dto.Audience);
        var variantId = dto.VariantId ?? string.Empty;
        // A missing time defaults to now. ToUniversalTime leaves a Utc value as is but treats
        // Local and Unspecified values as local time and shifts them.
        var occurredAt = (dto.OccurredAt ?? DateTime.UtcNow).ToUniversalTime();

        // Read the pre-settlement record solely to recognise the inactivity reset (BR-17-007) for the
        // derived recompute; the authoritative reset + settlement apply atomically in the write below.
        var existing = await _repository.GetAsync(productId.ToString(), variantId);
        // A product with no record yet never counts as reset. The flag only informs the rate
        // decision; the repository applies its own reset inside the atomic write.
        var countersReset = existing is not null
                            && CommissionStateMachine.IsInactive(existing.LastActivityAt, occurredAt);

        // A null result from the repository means no tenant could be resolved, which surfaces as a
        // 500 with COMMISSION_TENANT_UNRESOLVED.
        var state = await _repository.RecordSettlementAsync(productId, variantId, audience, occurredAt)
                    ?? throw new TorroZoException(
                        "Commission settlement could not be applied: no resolvable tenant context.",
                        "COMMISSION_TENANT_UNRESOLVED",
                        null,
                        500);

        // The decision is computed from the post-write record, so it already includes this
        // settlement's counters.
        var decision = _stateMachine.RateFor(state, audience, countersReset);
        await PersistDerivedAsync(productId, variantId, audience, decision);

        // The amount uses the rate from this first decision; any decision recomputed inside
        // PersistDerivedAsync does not flow back here. For example, 80.00 at 0.085 gives 6.80.
        var commissionAmount = decimal.Round(
            dto.SaleAmount * decision.AppliedRate,
            2,
            MidpointRounding.AwayFromZero);

        // Audit runs only after the derived write, and a failing audit never changes the returned
        // result.
        await LogAuditAsync("CommissionSettlement", productId.ToString(), "settle", true, null,
            $"variant={variantId}; audience={audience}; reset={decision.CountersReset}",
            newValues: $"AppliedRate={decision.AppliedRate}; DecaySteps={decision.DecaySteps}; " +
                       $"EscalationEvents={decision.EscalationEventCount}; CommissionAmount={commissionAmount}");

        // State is the stored row overlaid with the decision, so the response shows the derived
        // values even when the guarded write did not converge.
        return new CommissionSettlementResultDto
        {
            State = ApplyDecision(state, decision),
            AppliedRate = decision.AppliedRate,
            CommissionAmount = commissionAmount,
            CountersReset = decision.CountersReset,
        };
    }

    public async Task<CommissionEscalationResultDto> RecordEscalationAsync(CommissionEscalationEventDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        EnsurePromotionSale(dto.Channel, dto.SubSource);

        if (!DbObjectId.TryParse(dto.ProductId, out var productId))
        {
            throw new TorroZoException("productId must be a valid 24-character hex id.", "INVALID_REQUEST", null, 400);
        }
        // The order id goes to the repository, whose Recorded flag below tells whether this event
        // was new for that order.
        if (!DbObjectId.TryParse(dto.OrderId, out var orderId))
        {
            throw new TorroZoException("orderId must be a valid 24-character hex id.", "INVALID_REQUEST", null, 400);
        }

        var eventType = ParseEventType(dto.EventType);
        var variantId = dto.VariantId ?? string.Empty;
        var occurredAt = (dto.OccurredAt ?? DateTime.UtcNow).ToUniversalTime();

        var existing = await _repository.GetAsync(productId.ToString(), variantId);
        var countersReset = existing is not null
                            && CommissionStateMachine.IsInactive(existing.LastActivityAt, occurredAt);

        var result = await _repository.RecordEscalationEventAsync(
                         productId, variantId, orderId, eventType, occurredAt)
                     ?? throw new TorroZoException(
                         "Commission escalation event could not be applied: no resolvable tenant context.",
                         "COMMISSION_TENANT_UNRESOLVED",
                         null,
                         500);

        // A repeated event skips the rate decision and derived write. It is audited with
        // duplicate=true and returns the stored state with CountersReset false, even if the record
        // had gone inactive.
        if (!result.Recorded)
        {
            await LogAuditAsync("CommissionEscalation", productId.ToString(), "escalate", true, null,
                $"variant={variantId}; order={orderId}; eventType={eventType}; duplicate=true");

            return new CommissionEscalationResultDto
            {
                State = result.State.ToDto(),
                Recorded = false,
                CountersReset = false,
            };
        }

        var state = result.State;
        // Escalations carry no audience, so the decision is made without one.
        var decision = _stateMachine.RateFor(state, saleAudience: null, countersReset);
        await PersistDerivedAsync(productId, variantId, saleAudience: null, decision);

        await LogAuditAsync("CommissionEscalation", productId.ToString(), "escalate", true, null,
            $"variant={variantId}; order={orderId}; eventType={eventType}",
            newValues: $"AppliedRate={decision.AppliedRate}; DecaySteps={decision.DecaySteps}; " +
                       $"EscalationEvents={decision.EscalationEventCount}; Premium={decision.EscalationPremium}");

        return new CommissionEscalationResultDto
        {
            State = ApplyDecision(state, decision),
            Recorded = true,
            CountersReset = decision.CountersReset,
        };
    }

    /// <summary>
    /// Best-effort derived-state materialisation (BR-19-004): the compute-then-write-guarded write is
    /// retried a bounded number of times against concurrent counter writes, recomputing the rate from
    /// the latest record on each attempt. Non-convergence is tolerated — the authoritative counters
    /// are already durable, and the derived value recomputes on the next evaluation.
    /// </summary>
    private async Task PersistDerivedAsync(
        DbObjectId productId,
        string variantId,
        PromotionSaleAudience? saleAudience,
        CommissionRateDecision decision)
    {
        // Each pass tries the guarded write; on a lost race it rereads the record and recomputes
        // the decision, for at most five writes. Example: fail, fail, succeed returns after the
        // third write, using a decision based on the second reread.
        for (var attempt = 1; attempt <= MaxDerivedWriteAttempts; attempt++)
        {
            // TryUpdateDerivedAsync returns false when the guarded write does not apply. The
            // initial rate is sent only for settlements; escalations pass null.
            if (await _repository.TryUpdateDerivedAsync(new CommissionDerivedRateUpdate(
                productId,
                variantId,
                decision.DecaySteps,
                decision.EscalationEventCount,
                decision.HasB2cAudience,
                decision.HasB2bAudience,
                saleAudience is null ? null : decision.InitialRate,
                decision.AppliedCapRate,
                decision.EscalationPremium,
                decision.EscalationCycleEventCount,
                decision.AppliedRate,
                decision.EvaluatedAtUtc)))
            {
                return;
            }

            var latest = await _repository.GetAsync(productId.ToString(), variantId);
            if (latest is null)
            {
                // A record that has vanished ends the loop quietly with nothing written.
                return;
            }

            // Retries recompute with countersReset false, since any reset is already in the stored
            // counters from the authoritative write.
            decision = _stateMachine.RateFor(latest, saleAudience, countersReset: false);
        }

        // Reaching here means five failed writes; only a warning is logged, and the caller carries
        // on normally.
        _logger.LogWarning(
            "Commission derived-rate write for product {ProductId} variant {VariantId} did not converge " +
            "after {Attempts} attempts; counters are authoritative and the rate will be recomputed on " +
            "the next evaluation.",
            productId, variantId, MaxDerivedWriteAttempts);
    }

    /// <summary>
    /// Decay/escalation applies only to the promotion charge base — the Marketplace OmniChannel
    /// channel with the <c>promotion</c> sub-source (BR-17-004 sub-source decision,
    /// BR-17-006, BR-17-008, BR-17-010). Any other channel/sub-source/organic sale is refused.
    /// </summary>
    private void EnsurePromotionSale(string channelText, string subSource)
    {
        if (CommissionStateMachine.IsPromotionChargeBase(channelText, subSource))
        {
            return;
        }

        throw new TorroZoException(
            $"Commission decay/escalation applies only to the promotion charge base — the Marketplace " +
            $"channel with the 'promotion' sub-source (BR-17-004); " +
            $"channel '{channelText}' with sub-source '{subSource}' is not eligible.",
            "COMMISSION_NOT_PROMOTION_SALE",
            null,
            400);
    }

    private static PromotionSaleAudience ParseAudience(string audience)
    {
        // Enum.TryParse also accepts numeric text, so IsDefined rejects numbers that match no
        // member. Names match in any letter case, so b2c parses as B2c.
        if (!Enum.TryParse<PromotionSaleAudience>(audience, ignoreCase: true, out var parsed) ||
            !Enum.IsDefined(parsed))
        {
            throw new TorroZoException(
                "audience must be one of B2c/B2b.", "INVALID_REQUEST", null, 400);
        }

        return parsed;
    }

    private static CommissionEscalationEventType ParseEventType(string eventType)
    {
        // Same parsing rule as audiences: any letter case is accepted, and undefined numeric
        // values are refused with 400.
        if (!Enum.TryParse<CommissionEscalationEventType>(eventType, ignoreCase: true, out var parsed) ||
            !Enum.IsDefined(parsed))
        {
            throw new TorroZoException(
                "eventType must be one of Refund/Complaint/PartialRefund.", "INVALID_REQUEST", null, 400);
        }

        return parsed;
    }

    /// <summary>
    /// Materialises the derived rate/premium/cap back onto the DTO view (the repository row carries
    /// the same values — INV-96-10; this aligns the returned view with the guarded write).
    /// </summary>
    private static CommissionSaleStateDto ApplyDecision(CommissionSaleState state, CommissionRateDecision decision)
    {
        // Starts from the stored row's DTO and overwrites every derived field with the decision's
        // values.
        var dto = state.ToDto();
        dto.DecaySteps = decision.DecaySteps;
        dto.EscalationEventCount = decision.EscalationEventCount;
        dto.EscalationCycleEventCount = decision.EscalationCycleEventCount;
        dto.EscalationPremium = decision.EscalationPremium;
        dto.InitialRate = decision.InitialRate;
        dto.AppliedRate = decision.AppliedRate;
        dto.AppliedCapRate = decision.AppliedCapRate;
        dto.HasB2cAudience = decision.HasB2cAudience;
        dto.HasB2bAudience = decision.HasB2bAudience;
        dto.LastEvaluatedAt = decision.EvaluatedAtUtc;
        return dto;
    }

    private async Task LogAuditAsync(
        string eventType,
        string resourceId,
        string action,
        bool success,
        string? errorMessage = null,
        string? details = null,
        string? oldValues = null,
        string? newValues = null)
    {
        // Audit errors are logged and swallowed, so a failed audit never fails a settlement or
        // escalation.
        try
        {
            await _auditService.LogAsync(
                category: AuditCategory,
                eventType: eventType,
                resourceType: "CommissionSaleState",
                resourceId: resourceId,
                action: action,
                success: success,
                errorMessage: errorMessage,
                details: details,
                oldValues: oldValues,
                newValues: newValues);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record {EventType} audit event for CommissionSaleState {ResourceId}", eventType, resourceId);
        }
    }
}
