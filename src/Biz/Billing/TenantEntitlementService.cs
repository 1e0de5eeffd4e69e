/*
 * Decides whether a tenant may consume a requested amount of one entitlement dimension. It returns
 * Allowed, Denied or Unknown, and throws only for malformed arguments. CheckAsync walks a fixed
 * chain: argument checks, the ambient-context tenant match, an id-length test, the tenant lookup,
 * plan-to-tier mapping, the tier's allowance for the kind, and measured usage. The first link that
 * fails returns Unknown with a reason. Only once allowance and usage are both known is the overage
 * calculator asked; its verdict alone picks Denied or Allowed, and its figures are copied onto the
 * result.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Biz.Billing;
using TorroZo.Biz.Tenant;
using TorroZo.Common.Platform.Tenancy;
using TorroZo.Common.Security;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Billing;

/// <summary>
/// Resolves a tenant's <em>effective</em> billing entitlement at the point of enforcement and decides whether a pending
/// action is within the tenant's tier allowance. Implements <see cref="ITenantEntitlementService"/>.
/// </summary>
/// <remarks>
/// <para>
/// Three pieces resolve the entitlement: the tenant plan selects a <see cref="BillingTier"/> via
/// <see cref="ITierCatalog"/> (a catalog over <c>billing:tiers</c>); the tier's limits give the allowance for the
/// requested <see cref="EntitlementKind"/>; the tenant's measured usage for that dimension comes from
/// <see cref="ITenantUsageRepository"/>. With allowance and current usage known, the <see cref="IOverageCalculator"/>
/// is consulted for the projected outcome and any soft/hard/overage/spend-alert signal, which is then reported on the
/// returned <see cref="EntitlementCheckResult"/>.
/// </para>
/// <para>
/// When the allowance <em>or</em> the usage cannot be resolved (no tier configured for the tenant plan, no allowance
/// for the dimension, or no usage sample for the kind) the service yields an <see cref="EntitlementState.Unknown"/>
/// outcome naming what is missing rather than denying — the caller decides whether an unknown outcome is fail-open.
/// With both known, the outcome is determined by whether the overage evaluation allows the request: a refusal is
/// reported as <see cref="EntitlementState.Denied"/>, anything else as <see cref="EntitlementState.Allowed"/>.
/// </para>
/// <para>
/// The ambient tenant context guards against confused-deputy calls — invoking entitlement checks for another
/// tenant id while a mismatched <see cref="ITenantContext"/> is set. When the ambient context is present, valid and
/// carries a tenant id that differs from the requested one, the service returns Unknown with a clear reason; the
/// caller decides whether to deny or fall back to a repository cross-check.
/// </para>
/// <para>
/// Fail-fast vs Unknown answers are deliberately different: a blank tenant id raises <see cref="ArgumentException"/>
/// and a negative requested amount raises <see cref="ArgumentOutOfRangeException"/>; ids that are not 24-character
/// identifiers, tenants that cannot be found and plans that are not configured return Unknown. Callers distinguish
/// "bad input" from "answer truly unknown" accordingly.
/// </para>
/// <para>
/// Overage amounts are reported in GBP. This service adds no persisted fields.
/// </para>
/// </remarks>
public sealed class TenantEntitlementService : ITenantEntitlementService, IScopedService, IOEliteService
{
    /// <summary>
    /// Collaborators are stored as given with no null checks, so a missing dependency only surfaces
    /// when CheckAsync first uses it.
    /// </summary>
    private readonly ITenantRepository _tenantRepository;
    private readonly ITenantUsageRepository _usageRepository;
    private readonly ITierCatalog _tierCatalog;
    private readonly IOverageCalculator _overageCalculator;
    private readonly ITenantContext _tenantContext;

    public TenantEntitlementService(
        ITenantRepository tenantRepository,
        ITenantUsageRepository usageRepository,
        ITierCatalog tierCatalog,
        IOverageCalculator overageCalculator,
        ITenantContext tenantContext)
    {
        _tenantRepository = tenantRepository;
        _usageRepository = usageRepository;
        _tierCatalog = tierCatalog;
        _overageCalculator = overageCalculator;
        _tenantContext = tenantContext;
    }

    /// <summary>
    /// Steps run cheapest first, and each early return leaves later collaborators untouched: a
    /// mismatched ambient tenant, for example, returns before the tenant store, catalog or usage
    /// repository is queried.
    /// </summary>
    public async Task<EntitlementCheckResult> CheckAsync(
        string tenantId,
        EntitlementKind kind,
        decimal requestedAmount,
        CancellationToken cancellationToken = default)
    {
        // A blank id throws instead of returning Unknown, and this runs before the ambient-context
        // comparison, so a blank id is never compared against the context.
        if (!TenantScopeValue.IsPresent(tenantId))
        {
            throw new ArgumentException("Tenant id must not be blank.", nameof(tenantId));
        }

        // Zero passes and goes to the calculator like any other amount; only negative values
        // throw.
        if (requestedAmount < 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(requestedAmount), "Requested amount must be non-negative.");
        }

        // Confused-deputy guard: an ambient authenticated context whose tenant id disagrees with the requested one
        // is treated as an unresolvable answer rather than a silent cross-tenant read. The caller decides whether to
        // deny or cross-check against the repository.
        if (_tenantContext.IsValid
            && TenantScopeValue.IsPresent(_tenantContext.TenantId)
            && !string.Equals(_tenantContext.TenantId, tenantId, StringComparison.Ordinal))
        {
            // The guard fires only when the context is valid and holds a present id; an absent or
            // invalid context lets the check go on for whatever id was passed.
            return EntitlementCheckResult.Unknown(
                kind,
                $"Tenant '{tenantId}' does not match the ambient tenant context; cross-tenant entitlement checks are refused.");
        }

        // An id that is not a 24-character identifier yields Unknown rather than an exception; the caller decides
        // whether to deny.
        if (tenantId.Trim().Length != 24)
        {
            return EntitlementCheckResult.Unknown(
                kind,
                $"Tenant id '{tenantId}' is not a valid 24-character identifier; entitlement cannot be resolved.");
        }

        // The tenant read is the first I/O and receives no cancellation token, unlike the usage
        // read below.
        var tenant = await _tenantRepository.GetByIdAsync(tenantId).ConfigureAwait(false);
        if (tenant is null)
        {
            return EntitlementCheckResult.Unknown(
                kind,
                $"Tenant '{tenantId}' was not found; entitlement cannot be resolved.");
        }

        // Plan → tier comes from the configured catalog (billing:tiers); a plan name with no configured tier yields
        // an Unknown answer rather than a guess, and the caller decides whether the unknown state allows
        // pass-through.
        if (!_tierCatalog.TryGetTierForPlan(tenant.Plan, out var tier) || tier is null)
        {
            // A null or blank plan is shown as '(unset)' so the reason never contains empty
            // quotes.
            var planLabel = string.IsNullOrWhiteSpace(tenant.Plan) ? "(unset)" : tenant.Plan;
            return EntitlementCheckResult.Unknown(
                kind,
                $"Tenant plan '{planLabel}' is not configured under 'billing:tiers'; entitlement cannot be resolved.");
        }

        // Unknown results from here on carry the tier name, so a missing allowance or usage sample
        // can be told apart from a missing tier, whose Unknown has none.
        if (!tier.Definition.Limits.TryGetAllowance(kind, out var allowance))
        {
            // A tier may legitimately omit an allowance for some dimensions; that is an Unknown outcome naming
            // the missing dimension, not a fail-closed answer.
            return EntitlementCheckResult.Unknown(
                kind,
                $"Entitlement '{kind}' has no configured allowance for tier '{tier.Name}'; " +
                $"set 'billing:tiers:{tier.Name}:limits' before enforcing this dimension.",
                tier.Name);
        }

        // Usage is an envelope rather than a number: when IsKnown is false, its UnavailableReason,
        // or a generic message if that is null, becomes the Unknown reason.
        var usage = await _usageRepository.GetUsageAsync(tenantId, kind, cancellationToken).ConfigureAwait(false);
        if (!usage.IsKnown)
        {
            return EntitlementCheckResult.Unknown(
                kind,
                usage.UnavailableReason ?? $"Usage for '{kind}' cannot be measured yet.",
                tier.Name);
        }

        // The calculator receives the tier name, kind, measured usage and requested amount, plus
        // the literal 1 as its last argument. It, not this method, projects usage and makes the
        // allow decision; the allowance looked up above is not passed to it.
        var evaluation = _overageCalculator.Evaluate(
            tier.Name,
            kind,
            usage.Value,
            requestedAmount,
            1);

        // Remaining is floored at zero against the calculator's projection: allowance 100 with
        // projected usage 70 gives 30, while projected 120 gives 0 rather than -20.
        var remaining = Math.Max(0m, allowance - evaluation.ProjectedUsage);

        // Denied and Allowed results carry the same figures and differ only in state and reason
        // text. SpendAlert is assigned through an initializer after construction in both branches.
        if (!evaluation.Allowed)
        {
            // UsagePct is printed with at most two decimals, so 112.5 prints as 112.5 and 100 as
            // 100, alongside the calculator's required month count.
            return new EntitlementCheckResult(
                EntitlementState.Denied,
                kind,
                tier.Name,
                allowance,
                usage.Value,
                remaining,
                evaluation.OverageUnits,
                evaluation.OverageAmountGbp,
                evaluation.SoftWarning,
                evaluation.HardWarning,
                $"Hard cap reached for tier '{tier.Name}' dimension '{kind}' " +
                $"({evaluation.UsagePct:0.##}% of {allowance}); 'billing:overage:hardCapMode' is Block " +
                $"and the configured {evaluation.HardCapConsecutiveMonthsRequired}-month sustained-abuse " +
                $"window has been met.")
            {
                SpendAlert = evaluation.SpendAlert,
            };
        }

        // The usage reported is the measured value before the request, not the projection. The
        // reason switches on OverageUnits: 2.5 gives the '2.5 unit(s) over' overage text, while 0
        // gives the plain within-allowance text.
        return new EntitlementCheckResult(
            EntitlementState.Allowed,
            kind,
            tier.Name,
            allowance,
            usage.Value,
            remaining,
            evaluation.OverageUnits,
            evaluation.OverageAmountGbp,
            evaluation.SoftWarning,
            evaluation.HardWarning,
            evaluation.OverageUnits > 0m
                ? $"Within the hard cap; {evaluation.OverageUnits:0.##} unit(s) over the '{tier.Name}' allowance are metered as overage."
                : $"Within the '{tier.Name}' allowance for '{kind}'.")
        {
            SpendAlert = evaluation.SpendAlert,
        };
    }
}
