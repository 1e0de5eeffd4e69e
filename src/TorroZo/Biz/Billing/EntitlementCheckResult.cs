/*
 * Carries the outcome of an entitlement check, allowed or not. It holds the state, the tier's
 * limit, usage and remaining amount, any overage in units and pounds, two warning flags and a
 * reason. It also has an init-only spend-alert flag that is set outside the constructor.
 */
using TorroZo.Common.Platform.Tenancy;

namespace TorroZo.Biz.Billing;

/// <summary>
/// Outcome of a fail-closed entitlement check, per Nexus
/// doc 15d §6.6 (hard ceilings enforced server-side, fail-closed) and iGOT
/// §7.3 (hard ceilings). A <see cref="EntitlementState.Denied"/> result must
/// cause the caller to refuse the write; a <see cref="EntitlementState.Unknown"/>
/// result (Redis LuaScript.Eval failure) must also cause a refusal — never "assume allowed".
/// </summary>
public sealed record EntitlementCheckResult(
    EntitlementState State,
    EntitlementKind Kind,
    string? TierName,
    decimal? Limit,
    decimal? CurrentUsage,
    decimal? Remaining,
    decimal OverageUnits,
    decimal OverageAmountGbp,
    bool SoftWarning,
    bool HardWarning,
    string? Reason)
{
    /// <summary>
    /// At most one of these three flags is true. Any state other than Allowed leaves IsAllowed
    /// false, so gating on IsAllowed refuses Unknown as well as Denied.
    /// </summary>
    public bool IsAllowed => State == EntitlementState.Allowed;
    public bool IsDenied => State == EntitlementState.Denied;
    public bool IsUnknown => State == EntitlementState.Unknown;

    /// <summary>
    /// Set when this check crosses the positive spend-alert threshold
    /// (80% of the tier cap, per iGOT §3.7 / doc 17 §"Spend alerts"). Powers the
    /// positive-spend-trigger fire MicroDpgRuntimeEntitlementGuard.RecordAndPushUsageAsync
    /// sends to MicroDpgSpendAlertService.TriggerIfThresholdAsync (doc 16d §5.3: notification
    /// fires on meaningful spend deltas, never on zero-usage polls).
    /// </summary>
    public bool SpendAlert { get; init; }

    /// <summary>
    /// Failure factory: limit, usage and remaining are null, overage is zero, both warnings are
    /// off, and SpendAlert keeps its default of false.
    /// </summary>
    public static EntitlementCheckResult Unknown(EntitlementKind kind, string reason, string? tierName = null) =>
        new(EntitlementState.Unknown, kind, tierName, null, null, null, 0m, 0m, false, false, reason);
}
