namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>
/// A merchant's OeSterling billing account: available, pending and reserved funds, and the usage
/// charged against them.
/// </summary>
public class OeSterlingAccount : BaseEntity
{
    public DbObjectId MerchantId { get; set; }

    public OeSterlingAccountType AccountType { get; set; }

    public decimal AvailableBalance { get; set; }

    public decimal PendingBalance { get; set; }

    public decimal ReservedBalance { get; set; }

    /// <summary>Available, pending and reserved funds together.</summary>
    public decimal TotalBalance => AvailableBalance + PendingBalance + ReservedBalance;

    public DateTime? LastTransactionUtc { get; set; }

    public OeSterlingUsageMetrics UsageMetrics { get; set; } = new();

    public OeSterlingAccountSettings AccountSettings { get; set; } = new();

    public bool IsActive { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
