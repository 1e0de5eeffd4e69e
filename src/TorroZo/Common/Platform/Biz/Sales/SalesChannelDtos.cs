namespace TorroZo.Common.Platform.Biz.Sales;

/// <summary>A sales channel to create.</summary>
public class CreateSalesChannelRequest
{
    public string Name { get; set; } = string.Empty;
    public SalesChannelType Type { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>The channel fields to change; null (or an empty name) leaves a field as it is.</summary>
public class UpdateSalesChannelRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool? IsActive { get; set; }
}

/// <summary>A page of a merchant's channels, optionally of one type or activity.</summary>
public class ListSalesChannelsRequest
{
    public SalesChannelType? Type { get; set; }
    public bool? IsActive { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

/// <summary>A sales channel with its order totals.</summary>
public class SalesChannelResponse
{
    public DbObjectId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public SalesChannelType Type { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public int TotalOrders { get; set; }
    public decimal TotalRevenue { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? ModifiedOnUtc { get; set; }
}

/// <summary>How a channel sells.</summary>
public class SalesChannelPerformanceResponse
{
    public DbObjectId ChannelId { get; set; }
    public string ChannelName { get; set; } = string.Empty;
    public int TotalOrders { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal AverageOrderValue { get; set; }
    public decimal ConversionRate { get; set; }
}
