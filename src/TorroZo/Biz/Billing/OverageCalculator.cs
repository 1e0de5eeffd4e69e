namespace TorroZo.Biz.Billing;

/// <summary>
/// The outcome of taking an amount of a dimension: the usage it would bring, how far over the allowance and
/// at what price, the warning signals, and whether the hard cap refuses it.
/// </summary>
public sealed record OverageEvaluation(
    bool Allowed,
    decimal ProjectedUsage,
    decimal UsagePct,
    decimal OverageUnits,
    decimal OverageAmountGbp,
    bool SoftWarning,
    bool HardWarning,
    bool SpendAlert,
    int HardCapConsecutiveMonthsRequired);

/// <summary>Weighs a request against a tier's allowance under the overage rules.</summary>
public interface IOverageCalculator
{
    /// <param name="monthsOverCap">For how many consecutive months, this one included, usage has been over the cap.</param>
    OverageEvaluation Evaluate(string tierName, EntitlementKind kind, decimal currentUsage, decimal requestedAmount, int monthsOverCap);
}

/// <summary>Evaluates against the tier's own allowance from 'billing:tiers' and the rules in 'billing:overage'.</summary>
public sealed class OverageCalculator(BillingConfig config) : IOverageCalculator, ISingletonService
{
    /// <summary>The spend alert fires when a check crosses this share of the hard cap.</summary>
    private const decimal SpendAlertShareOfHardCap = 0.8m;

    public OverageEvaluation Evaluate(string tierName, EntitlementKind kind, decimal currentUsage, decimal requestedAmount, int monthsOverCap)
    {
        var rules = config.Overage;
        var tier = config.Tiers.GetValueOrDefault(tierName);
        var allowance = tier is not null && tier.Limits.TryGetAllowance(kind, out var limit) ? limit : 0m;
        var projected = currentUsage + requestedAmount;
        decimal Pct(decimal usage) => allowance > 0m ? usage / allowance * 100m : usage > 0m ? decimal.MaxValue : 0m;
        var usagePct = Pct(projected);
        var spendAlertPct = rules.HardCapPct * SpendAlertShareOfHardCap;
        var overageUnits = Math.Max(0m, projected - allowance);
        var overageAmount = overageUnits * (tier?.OverageUnitPriceGbp.GetValueOrDefault(kind.ToString()) ?? 0m);
        var blocked = string.Equals(rules.HardCapMode, "Block", StringComparison.OrdinalIgnoreCase)
                      && usagePct > rules.HardCapPct
                      && monthsOverCap >= rules.HardCapConsecutiveMonthsRequired;
        return new OverageEvaluation(
            !blocked,
            projected,
            usagePct,
            overageUnits,
            overageAmount,
            usagePct >= rules.SoftWarningPct,
            usagePct >= rules.HardWarningPct,
            Pct(currentUsage) < spendAlertPct && usagePct >= spendAlertPct,
            rules.HardCapConsecutiveMonthsRequired);
    }
}
