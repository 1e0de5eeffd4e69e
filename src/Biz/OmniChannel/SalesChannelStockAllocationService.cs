/*
 * Manages per-channel, per-SKU stock allocations through one repository, checking arguments before
 * each call. Creation refuses blank channel names or SKUs, negative quantities, and any channel
 * and SKU pair the repository already returns. Availability, reservation and release go to the
 * repository by channel and SKU. The low-stock scan reads every allocation in one request and
 * filters in memory. Failed argument checks raise ArgumentException, while a duplicate raises
 * InvalidOperationException.
 */
#nullable enable

using TorroZo.Biz.OmniChannel;
using TorroZo.Data.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.Biz.OmniChannel;

/// <summary>
/// Service for managing sales channel stock allocations and inventory distribution
/// </summary>
public class SalesChannelStockAllocationService : IOEliteService
{
    /// <summary>
    /// This is the only state; each method reads or writes allocations solely through this
    /// repository.
    /// </summary>
    private readonly ISalesChannelStockAllocationRepository _repository;

    /// <summary>
    /// Initializes a new instance of the SalesChannelStockAllocationService class
    /// </summary>
    public SalesChannelStockAllocationService(
        ISalesChannelStockAllocationRepository repository,
        ILogger<SalesChannelStockAllocationService> logger)
    {
        _repository = repository;
    }

    /// <summary>
    /// Gets a stock allocation by unique identifier
    /// </summary>
    public async Task<SalesChannelStockAllocation?> GetByIdAsync(string id)
    {
        return await _repository.GetByIdAsync(id);
    }

    /// <summary>
    /// Lists stock allocations with optional filtering
    /// </summary>
    public async Task<List<SalesChannelStockAllocation>> ListAsync(
        int page = 1,
        int pageSize = 20,
        string? channelId = null,
        string? sku = null)
    {
        return await _repository.ListAsync(page, pageSize, channelId, sku);
    }

    /// <summary>
    /// Creates a new stock allocation for a channel and product
    /// </summary>
    public async Task<SalesChannelStockAllocation> CreateAsync(SalesChannelStockAllocation allocation)
    {
        // All three checks run before any repository call, so invalid input never reaches the
        // store; a quantity of zero is accepted.
        if (string.IsNullOrWhiteSpace(allocation.ChannelName))
        {
            throw new ArgumentException("Channel name is required");
        }

        if (string.IsNullOrWhiteSpace(allocation.ProductSku))
        {
            throw new ArgumentException("Product SKU is required");
        }

        if (allocation.AllocatedQuantity < 0)
        {
            throw new ArgumentException("Allocated quantity cannot be negative");
        }

        // Page 1 with int.MaxValue as the size asks for every row matching the channel name and
        // SKU; any row at all means the pair is taken.
        var existing = await _repository.ListAsync(1, int.MaxValue, allocation.ChannelName, allocation.ProductSku);
        if (existing.FirstOrDefault() != null)
        {
            throw new InvalidOperationException(
                $"Stock allocation already exists for channel '{allocation.ChannelName}' and SKU '{allocation.ProductSku}'");
        }

        return await _repository.CreateAsync(allocation);
    }

    /// <summary>
    /// Updates an existing stock allocation
    /// </summary>
    public async Task<bool> UpdateAsync(SalesChannelStockAllocation allocation)
    {
        // Updates need only an Id and a non-negative quantity; channel name and SKU are not
        // rechecked and no duplicate search runs.
        if (string.IsNullOrWhiteSpace(allocation.Id))
        {
            throw new ArgumentException("Allocation ID is required");
        }

        if (allocation.AllocatedQuantity < 0)
        {
            throw new ArgumentException("Allocated quantity cannot be negative");
        }

        return await _repository.UpdateAsync(allocation);
    }

    /// <summary>
    /// Deletes a stock allocation
    /// </summary>
    public async Task<bool> DeleteAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("Allocation ID is required");
        }

        return await _repository.DeleteAsync(id);
    }

    /// <summary>
    /// Gets available stock quantity for a product in a channel
    /// </summary>
    public async Task<int> GetAvailableQuantity(string channelId, string sku)
    {
        if (string.IsNullOrWhiteSpace(channelId) || string.IsNullOrWhiteSpace(sku))
        {
            throw new ArgumentException("Channel ID and SKU are required");
        }

        // Only the first match matters, so one row is requested. With no allocation the result is
        // 0, the same as for an allocation whose available quantity is 0.
        var allocation = await _repository.ListAsync(1, 1, channelId, sku);
        return allocation.FirstOrDefault()?.AvailableQuantity ?? 0;
    }

    /// <summary>
    /// Reserves stock for a channel
    /// </summary>
    public async Task<bool> ReserveStock(string channelId, string sku, int quantity)
    {
        if (string.IsNullOrWhiteSpace(channelId) || string.IsNullOrWhiteSpace(sku))
        {
            throw new ArgumentException("Channel ID and SKU are required");
        }

        // Zero and negative amounts are refused here; whether enough stock exists is left to the
        // repository, whose bool is returned as is.
        if (quantity <= 0)
        {
            throw new ArgumentException("Quantity must be greater than zero");
        }

        return await _repository.ReserveStockAsync(channelId, sku, quantity);
    }

    /// <summary>
    /// Releases stock for a channel
    /// </summary>
    public async Task<bool> ReleaseStock(string channelId, string sku, int quantity)
    {
        if (string.IsNullOrWhiteSpace(channelId) || string.IsNullOrWhiteSpace(sku))
        {
            throw new ArgumentException("Channel ID and SKU are required");
        }

        // Release mirrors reservation: same argument checks, with the result taken straight from
        // the repository.
        if (quantity <= 0)
        {
            throw new ArgumentException("Quantity must be greater than zero");
        }

        return await _repository.ReleaseStockAsync(channelId, sku, quantity);
    }

    /// <summary>
    /// Gets allocations that are low on stock
    /// </summary>
    public async Task<List<SalesChannelStockAllocation>> GetLowStockAllocations(int threshold = 10)
    {
        // A threshold of 0 is allowed and selects allocations with nothing or less available.
        if (threshold < 0)
        {
            throw new ArgumentException("Threshold cannot be negative");
        }

        var allAllocations = await _repository.ListAsync(1, int.MaxValue, null, null);
        // The comparison is inclusive: with the default of 10, an allocation with 10 available is
        // returned and one with 11 is not.
        return allAllocations.Where(a => a.AvailableQuantity <= threshold).ToList();
    }
}
