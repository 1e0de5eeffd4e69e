namespace TorroZo.Biz.Payments;

/// <summary>How fast a merchant's payouts are paid out.</summary>
public enum PayoutSpeed
{
    Standard,
    Instant
}
