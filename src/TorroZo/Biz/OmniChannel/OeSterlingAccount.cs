namespace TorroZo.Biz.OmniChannel;

/// <summary>An OeSterling account of an owner, holding named wallets; its total balance is the sum of the wallets.</summary>
public class OeSterlingAccount : BaseEntity
{
    public string OwnerId { get; set; } = string.Empty;

    public string OwnerType { get; set; } = string.Empty;

    public string AccountNumber { get; set; } = string.Empty;

    /// <summary>Balance per wallet name.</summary>
    public Dictionary<string, decimal> Wallets { get; set; } = [];

    public decimal TotalBalance => Wallets.Values.Sum();
}
