namespace TorroZo.Biz.Merchants;

/// <summary>Where a merchant stands in its life with the platform.</summary>
public enum MerchantStatus
{
    Pending,
    Active,
    Suspended,
    Closed
}
