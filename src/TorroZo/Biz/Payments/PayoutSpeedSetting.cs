namespace TorroZo.Biz.Payments;

/// <summary>The payout speed a merchant (tenant) selected.</summary>
public class PayoutSpeedSetting : BaseEntity
{
    public PayoutSpeed Speed { get; set; }
}
