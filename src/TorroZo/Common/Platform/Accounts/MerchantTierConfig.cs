namespace TorroZo.Common.Platform.Accounts;

/// <summary>
/// What one merchant tier costs and allows: its monthly price excluding VAT, its limits (null for
/// unlimited), its payment gateway commission and its features.
/// </summary>
public class MerchantTierConfig
{
    private static readonly List<MerchantTierConfig> TorroZoTiers =
    [
        new() { Tier = MerchantTier.FREE, Name = "Free", MonthlyPriceExclVat = 0m, MaxProducts = 100, MaxOrders = 50,
            MaxTeamMembers = 1, PaymentGatewayCommissionPercent = 3.5m },
        new() { Tier = MerchantTier.BASIC, Name = "Basic", MonthlyPriceExclVat = 29m, MaxProducts = 1000, MaxOrders = 500,
            MaxTeamMembers = 3, PaymentGatewayCommissionPercent = 2.9m },
        new() { Tier = MerchantTier.PROFESSIONAL, Name = "Professional", MonthlyPriceExclVat = 79m, MaxProducts = 5000,
            MaxTeamMembers = 10, PaymentGatewayCommissionPercent = 2.5m, HasAdvancedAnalytics = true, HasCustomDomain = true,
            HasApiAccess = true },
        new() { Tier = MerchantTier.ENTERPRISE, Name = "Enterprise", MonthlyPriceExclVat = 199m,
            PaymentGatewayCommissionPercent = 1.9m, HasAdvancedAnalytics = true, HasCustomDomain = true, HasApiAccess = true,
            HasPrioritySupport = true }
    ];

    public MerchantTier Tier { get; init; }
    public string Name { get; init; } = string.Empty;
    public decimal MonthlyPriceExclVat { get; init; }
    public int? MaxProducts { get; init; }
    public int? MaxOrders { get; init; }
    public int? MaxTeamMembers { get; init; }
    public decimal PaymentGatewayCommissionPercent { get; init; }
    public bool HasAdvancedAnalytics { get; init; }
    public bool HasCustomDomain { get; init; }
    public bool HasApiAccess { get; init; }
    public bool HasPrioritySupport { get; init; }

    /// <summary>Every tier of the platform, cheapest first.</summary>
    public static IReadOnlyList<MerchantTierConfig> GetTorroZoTierConfigs() => TorroZoTiers;

    public static MerchantTierConfig GetTierConfig(MerchantTier tier) => TorroZoTiers.Single(t => t.Tier == tier);
}
