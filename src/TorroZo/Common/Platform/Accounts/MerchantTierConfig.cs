/*
 * Holds a fixed table of the subscription tiers, one entry per MerchantTier value. Callers either
 * list the whole table or look up one tier's limits, commission and price. Every entry is
 * init-only, so the table cannot change once it is built.
 */
namespace TorroZo.Common.Platform.Accounts;

/// <summary>What a subscription tier gives and costs; a null limit is unlimited.</summary>
public class MerchantTierConfig
{
    public MerchantTier Tier { get; init; }
    public string Name { get; init; } = string.Empty;
    public int? MaxProducts { get; init; }
    public int? MaxOrders { get; init; }
    public int? MaxTeamMembers { get; init; }
    public decimal PaymentGatewayCommissionPercent { get; init; }
    public bool HasAdvancedAnalytics { get; init; }
    public bool HasCustomDomain { get; init; }
    public bool HasApiAccess { get; init; }
    public bool HasPrioritySupport { get; init; }
    public decimal MonthlyPriceExclVat { get; init; }

    /// <summary>
    /// The entries run from FREE up, in enum order. A limit left out reads as null (unlimited), so
    /// Professional has no order cap and Enterprise has no limits at all. A price left out is 0, as
    /// on Free.
    /// </summary>
    private static readonly MerchantTierConfig[] Tiers =
    [
        new() { Tier = MerchantTier.FREE, Name = "Free", MaxProducts = 50, MaxOrders = 100, MaxTeamMembers = 1, PaymentGatewayCommissionPercent = 2.9m },
        new() { Tier = MerchantTier.BASIC, Name = "Basic", MaxProducts = 1000, MaxOrders = 1000, MaxTeamMembers = 3, PaymentGatewayCommissionPercent = 2.5m, MonthlyPriceExclVat = 29m },
        new()
        {
            Tier = MerchantTier.PROFESSIONAL, Name = "Professional", MaxProducts = 10000, MaxTeamMembers = 10, PaymentGatewayCommissionPercent = 1.9m,
            HasAdvancedAnalytics = true, HasCustomDomain = true, HasApiAccess = true, MonthlyPriceExclVat = 79m
        },
        new()
        {
            Tier = MerchantTier.ENTERPRISE, Name = "Enterprise", PaymentGatewayCommissionPercent = 1.5m, HasAdvancedAnalytics = true,
            HasCustomDomain = true, HasApiAccess = true, HasPrioritySupport = true, MonthlyPriceExclVat = 249m
        }
    ];

    /// <summary>Every tier, from the free one up.</summary>
    public static IEnumerable<MerchantTierConfig> GetTorroZoTierConfigs() => Tiers;

    /// <summary>
    /// Single throws when no entry matches, for example an int cast to a value outside the enum.
    /// Every defined tier therefore needs exactly one row in Tiers.
    /// </summary>
    public static MerchantTierConfig GetTierConfig(MerchantTier tier) => Tiers.Single(t => t.Tier == tier);
}
