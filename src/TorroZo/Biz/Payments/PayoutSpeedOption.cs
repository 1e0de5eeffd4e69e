namespace TorroZo.Biz.Payments;

/// <summary>A payout speed the platform offers, and whether it is switched on.</summary>
public class PayoutSpeedOption : BaseEntity
{
    public PayoutSpeed Speed { get; set; }

    public bool IsEnabled { get; set; }
}
