namespace TorroZo.Common.Platform.Accounts;

/// <summary>The platform's subscription tiers, from the free one up.</summary>
public enum MerchantTier
{
    FREE,
    BASIC,
    PROFESSIONAL,
    ENTERPRISE
}
