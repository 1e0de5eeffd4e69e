using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Common.Security;

namespace TorroZo.Services.Platform.OmniChannel;

/// <summary>Stock set aside for sales channels: the allocations, their restocking and suggestions to resize them.</summary>
public interface ISalesChannelStockAllocationService
{
    Task<SalesChannelStockAllocationCollection> GetAllocationsAsync(DbObjectId? merchantId = null, DbObjectId? salesChannelId = null,
        DbObjectId? productId = null, SalesChannelStockAllocationType? allocationType = null,
        SalesChannelFulfillmentType? fulfillmentType = null, SalesChannelStockStatus? stockStatus = null, bool? lowStockOnly = null,
        bool? alertsOnly = null, bool? restockRequiredOnly = null, int page = 1, int pageSize = 50, string? sortBy = null,
        string? sortDirection = null, RequestContext? requestContext = null);
    Task<SalesChannelStockAllocation?> GetAllocationByIdAsync(DbObjectId id, RequestContext? requestContext = null);
    Task<SalesChannelStockAllocation> CreateAllocationAsync(object createDto, RequestContext? requestContext = null);
    Task<SalesChannelStockAllocation> UpdateAllocationAsync(DbObjectId id, object updateDto, RequestContext? requestContext = null);
    Task DeleteAllocationAsync(DbObjectId id, RequestContext? requestContext = null);
    Task<SalesChannelStockAllocationCollection> GetRestockRequiredAsync(DbObjectId? merchantId = null, RequestContext? requestContext = null);
    Task<Dictionary<string, List<SalesChannelStockAllocation>>> GetAllocationsGroupedByChannelAsync(DbObjectId? merchantId = null,
        RequestContext? requestContext = null);
    Task<object> OptimizeAllocationsAsync(object request, RequestContext? requestContext = null);
    Task<object> ProcessRestockAsync(DbObjectId id, object request, RequestContext? requestContext = null);
}
