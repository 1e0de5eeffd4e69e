namespace TorroZo.Biz.Shipping;

/// <summary>Whose carrier account is used: the platform's shared one or the customer's own (BYO).</summary>
public enum CarrierAccountMode
{
    PlatformShared,
    CustomerOwned
}
