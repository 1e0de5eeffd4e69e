namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>
/// One charge for usage, recorded under the id of the account it is billed to (the billing
/// service stores that id as <see cref="MerchantId"/>); processed once billed.
/// </summary>
public class OeSterlingUsageEvent : BaseEntity
{
    public DbObjectId MerchantId { get; set; }

    public OeSterlingUsageType UsageType { get; set; }

    public string EventDescription { get; set; } = string.Empty;

    public int UsageQuantity { get; set; }

    public decimal UnitCost { get; set; }

    public decimal TotalCost { get; set; }

    public DateTime EventTimestamp { get; set; }

    public bool IsProcessed { get; set; }

    public DateTime? ProcessedUtc { get; set; }
}
