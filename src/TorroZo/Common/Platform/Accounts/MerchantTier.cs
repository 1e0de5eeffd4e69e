namespace TorroZo.Common.Platform.Accounts;

/// <summary>The plan a merchant is on with the platform; FREE has no subscription product.</summary>
public enum MerchantTier
{
    FREE,
    BASIC,
    PROFESSIONAL,
    ENTERPRISE
}
