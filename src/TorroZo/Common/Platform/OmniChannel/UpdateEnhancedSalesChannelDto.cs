using TorroZo.Common.Platform.Biz.Sales;

namespace TorroZo.Common.Platform.OmniChannel;

/// <summary>Changes to a sales channel; a null member is left as it is.</summary>
public class UpdateEnhancedSalesChannelDto
{
    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? Website { get; set; }

    public string? ContactEmail { get; set; }

    public bool? IsActive { get; set; }

    public SalesChannelCapabilities? Capabilities { get; set; }

    public SalesChannelCommissionStructure? CommissionStructure { get; set; }

    public IntegrationSettings? IntegrationSettings { get; set; }

    public SyncSettings? SyncSettings { get; set; }
}
