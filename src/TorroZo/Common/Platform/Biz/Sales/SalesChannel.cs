using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>A merchant's sales channel (web store, marketplace, shop), with its settings and the orders and revenue it has brought.</summary>
public class SalesChannel : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public SalesChannelType ChannelType { get; set; }

    /// <summary>The marketplace a marketplace channel sells on.</summary>
    public ProductFeedType? MarketplacePlatform { get; set; }

    public string? Website { get; set; }

    public string? ContactEmail { get; set; }

    public SalesChannelCapabilities Capabilities { get; set; } = new();

    public SalesChannelCommissionStructure CommissionStructure { get; set; } = new();

    public IntegrationSettings IntegrationSettings { get; set; } = new();

    public SyncSettings SyncSettings { get; set; } = new();

    public bool IsActive { get; set; }

    public decimal TotalRevenue { get; set; }

    public int TotalOrders { get; set; }

    public DateTime? LastSyncUtc { get; set; }
}
