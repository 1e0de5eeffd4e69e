namespace TorroZo.Common.Platform.Accounts;

/// <summary>Whom a merchant sells to.</summary>
public enum MerchantType
{
    B2C,
    B2B
}
