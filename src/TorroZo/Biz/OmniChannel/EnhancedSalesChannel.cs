namespace TorroZo.Biz.OmniChannel;

/// <summary>A sales channel of the simple channel service: a uniquely named channel of one type, with its revenue.</summary>
public class EnhancedSalesChannel : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public SalesChannelType Type { get; set; }

    public bool IsActive { get; set; } = true;

    public decimal TotalRevenue { get; set; }
}
