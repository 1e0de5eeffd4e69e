namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>An account's own settings.</summary>
public class OeSterlingAccountSettings
{
    /// <summary>Below this available balance the account counts as low on funds.</summary>
    public decimal LowBalanceThreshold { get; set; } = 10;
}
