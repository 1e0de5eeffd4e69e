namespace TorroZo.Common.Platform.Accounts;

/// <summary>A merchant account, with the patterns its document numbers follow.</summary>
public class Merchant : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Null until patterns are set; each document type without one uses the built-in default.</summary>
    public NumberGenerationPatterns? NumberGenerationPatterns { get; set; }

    /// <summary>The plan the merchant is on with the platform.</summary>
    public MerchantTier Tier { get; set; }
}
