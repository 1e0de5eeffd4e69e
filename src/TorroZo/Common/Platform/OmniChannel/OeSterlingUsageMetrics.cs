namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>An account's usage so far: events recorded, charges waiting to be billed and charges billed.</summary>
public class OeSterlingUsageMetrics
{
    public int TotalUsageEvents { get; set; }

    public decimal PendingCharges { get; set; }

    public decimal TotalCharges { get; set; }
}
