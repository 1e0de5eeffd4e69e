namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>A channel a merchant sells through, with its order totals.</summary>
public class SalesChannel : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }

    public string Name { get; set; } = string.Empty;

    public SalesChannelType ChannelType { get; set; }

    public string? Description { get; set; }

    public bool IsActive { get; set; }

    public int TotalOrders { get; set; }

    public decimal TotalRevenue { get; set; }

    public SalesChannelCapabilities Capabilities { get; set; } = new();

    public SalesChannelCommissionStructure CommissionStructure { get; set; } = new();

    public IntegrationSettings IntegrationSettings { get; set; } = new();

    public SyncSettings SyncSettings { get; set; } = new();
}
