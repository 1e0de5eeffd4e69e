/*
 * Manages a merchant's sales channels. It creates channels with zeroed order and revenue totals
 * and empty settings objects, reads and partially updates them by string id, lists them by page,
 * and summarizes performance for active ones. Each read or update first parses the id, then checks
 * that the stored channel's owner matches the calling merchant. It returns null on a bad id, a
 * missing channel or a different owner, so callers cannot tell these cases apart. Each method maps
 * the stored SalesChannel onto a response by hand, and the creation response leaves ModifiedOnUtc
 * unset.
 */
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Data.Platform.Biz.Sales;
using TorroZo.Services;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.Biz.Sales;

/// <summary>
/// All channel reads and writes go through the repository injected in the constructor.
/// </summary>
public class SalesChannelService : IOEliteService
{
    private readonly ISalesChannelRepository _repository;

    public SalesChannelService(ILogger<SalesChannelService> logger, ISalesChannelRepository repository)
    {
        _repository = repository;
    }

    public async Task<SalesChannelResponse> CreateSalesChannelAsync(CreateSalesChannelRequest request, DbObjectId merchantId)
    {
        // The id is generated here rather than by the repository, and the counters start at zero,
        // so GetChannelPerformanceAsync reports an average of 0 for a new channel.
        var channel = new SalesChannel
        {
            Id = DbObjectId.NewId(),
            OwnerMerchantId = merchantId,
            Name = request.Name,
            ChannelType = request.Type,
            Description = request.Description,
            IsActive = request.IsActive,
            TotalOrders = 0,
            TotalRevenue = 0,
            CreatedOnUtc = DateTime.UtcNow,
            Capabilities = new SalesChannelCapabilities(),
            CommissionStructure = new SalesChannelCommissionStructure(),
            IntegrationSettings = new IntegrationSettings(),
            SyncSettings = new SyncSettings()
        };

        // The response is built from what the repository returns, not from the local object.
        var created = await _repository.CreateSalesChannelAsync(channel);

        return new SalesChannelResponse
        {
            Id = created.Id,
            Name = created.Name,
            Type = created.ChannelType,
            Description = created.Description,
            IsActive = created.IsActive,
            TotalOrders = created.TotalOrders,
            TotalRevenue = created.TotalRevenue,
            CreatedOnUtc = created.CreatedOnUtc
        };
    }

    public async Task<SalesChannelResponse?> GetSalesChannelByIdAsync(string id, DbObjectId merchantId)
    {
        // A string that does not parse as an id yields null, the same result as a missing channel.
        if (!DbObjectId.TryParse(id, out var channelId))
        {
            return null;
        }

        var channel = await _repository.GetSalesChannelAsync(channelId);

        // Verify ownership
        if (channel == null || channel.OwnerMerchantId != merchantId)
        {
            return null;
        }

        return new SalesChannelResponse
        {
            Id = channel.Id,
            Name = channel.Name,
            Type = channel.ChannelType,
            Description = channel.Description,
            IsActive = channel.IsActive,
            TotalOrders = channel.TotalOrders,
            TotalRevenue = channel.TotalRevenue,
            CreatedOnUtc = channel.CreatedOnUtc,
            ModifiedOnUtc = channel.ModifiedOnUtc
        };
    }

    public async Task<SalesChannelResponse?> UpdateSalesChannelAsync(string id, UpdateSalesChannelRequest request, DbObjectId merchantId)
    {
        if (!DbObjectId.TryParse(id, out var channelId))
        {
            return null;
        }

        var channel = await _repository.GetSalesChannelAsync(channelId);

        // Verify ownership
        if (channel == null || channel.OwnerMerchantId != merchantId)
        {
            return null;
        }

        // Update properties if provided
        if (!string.IsNullOrEmpty(request.Name))
        {
            channel.Name = request.Name;
        }

        if (request.Description != null)
        {
            channel.Description = request.Description;
        }

        if (request.IsActive.HasValue)
        {
            channel.IsActive = request.IsActive.Value;
        }

        // The modification time is stamped even when no field was supplied.
        channel.ModifiedOnUtc = DateTime.UtcNow;

        var updated = await _repository.UpdateSalesChannelAsync(channel);

        // A null from the repository is passed on as null, like a missing channel.
        if (updated == null)
        {
            return null;
        }

        return new SalesChannelResponse
        {
            Id = updated.Id,
            Name = updated.Name,
            Type = updated.ChannelType,
            Description = updated.Description,
            IsActive = updated.IsActive,
            TotalOrders = updated.TotalOrders,
            TotalRevenue = updated.TotalRevenue,
            CreatedOnUtc = updated.CreatedOnUtc,
            ModifiedOnUtc = updated.ModifiedOnUtc
        };
    }

    public async Task<(List<SalesChannelResponse> Channels, int TotalCount)> ListSalesChannelsAsync(
        ListSalesChannelsRequest request, DbObjectId merchantId)
    {
        // Request pages are one-based while the query is zero-based: Page 1 becomes PageIndex 0,
        // and Page 3 becomes PageIndex 2.
        var query = new SalesChannelQuery
        {
            MerchantId = merchantId,
            Type = request.Type,
            IsActive = request.IsActive,
            PageIndex = request.Page - 1,
            PageSize = request.PageSize
        };

        var pagedResult = await _repository.GetSalesChannelsAsync(query);

        var channels = pagedResult.Select(sc => new SalesChannelResponse
        {
            Id = sc.Id,
            Name = sc.Name,
            Type = sc.ChannelType,
            Description = sc.Description,
            IsActive = sc.IsActive,
            TotalOrders = sc.TotalOrders,
            TotalRevenue = sc.TotalRevenue,
            CreatedOnUtc = sc.CreatedOnUtc,
            ModifiedOnUtc = sc.ModifiedOnUtc
        }).ToList();

        // The count returned is the Count of the repository's paged result as it stands.
        return (channels, pagedResult.Count);
    }

    public async Task<List<SalesChannelPerformanceResponse>> GetChannelPerformanceAsync(DbObjectId merchantId)
    {
        // Only the merchant's active channels are read, and only the first page of 100, so any
        // channels beyond that are left out of the summary.
        var query = new SalesChannelQuery
        {
            MerchantId = merchantId,
            IsActive = true,
            PageIndex = 0,
            PageSize = 100
        };

        var pagedResult = await _repository.GetSalesChannelsAsync(query);

        // Average order value is revenue divided by orders, so 500 over 4 orders gives 125. A
        // channel with no orders gets 0 instead of a division by zero.
        return pagedResult.Select(sc => new SalesChannelPerformanceResponse
        {
            ChannelId = sc.Id,
            ChannelName = sc.Name,
            TotalOrders = sc.TotalOrders,
            TotalRevenue = sc.TotalRevenue,
            AverageOrderValue = sc.TotalOrders > 0 ? sc.TotalRevenue / sc.TotalOrders : 0,
            ConversionRate = 0
        }).ToList();
    }
}
