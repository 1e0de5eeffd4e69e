namespace TorroZo.Biz.Billing;

/// <summary>The billing settings: the tiers by plan code ('billing:tiers') and the overage rules ('billing:overage').</summary>
public class BillingConfig
{
    public Dictionary<string, BillingTierDefinition> Tiers { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public OverageConfig Overage { get; set; } = new();
}

/// <summary>One tier: its allowance per dimension and the price of each unit over it.</summary>
public class BillingTierDefinition
{
    public TierLimits Limits { get; set; } = new();

    /// <summary>Price in GBP of one unit over the allowance, per dimension.</summary>
    public Dictionary<string, decimal> OverageUnitPriceGbp { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>A tier's allowance per dimension ('billing:tiers:{tier}:limits:{kind}').</summary>
public class TierLimits : Dictionary<string, decimal>
{
    public TierLimits() : base(StringComparer.OrdinalIgnoreCase)
    {
    }

    public bool TryGetAllowance(EntitlementKind kind, out decimal allowance) => TryGetValue(kind.ToString(), out allowance);
}

/// <summary>
/// How usage over the allowance is treated. With HardCapMode "Block", projected usage above HardCapPct of the
/// allowance is refused once it has gone on for HardCapConsecutiveMonthsRequired months; any other mode meters it.
/// </summary>
public class OverageConfig
{
    public string HardCapMode { get; set; } = "Block";
    public decimal HardCapPct { get; set; } = 150m;
    public int HardCapConsecutiveMonthsRequired { get; set; } = 1;
    public decimal SoftWarningPct { get; set; } = 80m;
    public decimal HardWarningPct { get; set; } = 100m;
}

/// <summary>A configured tier, by name.</summary>
public sealed record BillingTier(string Name, BillingTierDefinition Definition);

/// <summary>Maps a tenant's plan code to its configured tier.</summary>
public interface ITierCatalog
{
    bool TryGetTierForPlan(string? plan, out BillingTier? tier);
}

/// <summary>The tiers of 'billing:tiers', keyed by plan code.</summary>
public sealed class TierCatalog(BillingConfig config) : ITierCatalog, ISingletonService
{
    public bool TryGetTierForPlan(string? plan, out BillingTier? tier)
    {
        tier = !string.IsNullOrWhiteSpace(plan) && config.Tiers.TryGetValue(plan, out var definition)
            ? new BillingTier(config.Tiers.Keys.First(k => string.Equals(k, plan, StringComparison.OrdinalIgnoreCase)), definition)
            : null;
        return tier is not null;
    }
}
