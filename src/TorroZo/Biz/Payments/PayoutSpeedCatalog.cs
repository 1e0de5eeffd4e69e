namespace TorroZo.Biz.Payments;

/// <summary>The payout speeds the platform supports, and which offered options can be charged for.</summary>
public static class PayoutSpeedCatalog
{
    public static string SupportedDescription => string.Join(", ", Enum.GetNames<PayoutSpeed>());

    public static bool IsSupported(PayoutSpeed speed) => Enum.IsDefined(speed);

    /// <summary>An option can be charged for when it exists, is switched on and is of a supported speed.</summary>
    public static bool IsChargeable(PayoutSpeedOption? option) => option is { IsEnabled: true } && IsSupported(option.Speed);
}
