using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.ProductFeeds;

namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>A new sales channel; a marketplace channel names its platform.</summary>
public class CreateEnhancedSalesChannelDto
{
    public string Name { get; set; } = string.Empty;

    public SalesChannelType Type { get; set; }

    public ProductFeedType? MarketplacePlatform { get; set; }

    /// <summary>The owner, when the caller is not scoped to a merchant.</summary>
    public DbObjectId OwnerMerchantId { get; set; }

    public string? Description { get; set; }

    public string? Website { get; set; }

    public string? ContactEmail { get; set; }

    public SalesChannelCapabilities? Capabilities { get; set; }

    public SalesChannelCommissionStructure? CommissionStructure { get; set; }

    public IntegrationSettings? IntegrationSettings { get; set; }

    public SyncSettings? SyncSettings { get; set; }
}
