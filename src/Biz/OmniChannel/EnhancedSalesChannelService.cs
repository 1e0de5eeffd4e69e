using Microsoft.Extensions.Logging;
using TorroZo.Biz.OmniChannel;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.OmniChannel;

/// <summary>
/// Service layer for EnhancedSalesChannel - wraps repository with business logic.
/// </summary>
public class EnhancedSalesChannelService : IOEliteService
{
    private readonly IEnhancedSalesChannelRepository _repository;
    
    public EnhancedSalesChannelService(
        IEnhancedSalesChannelRepository repository,
        ILogger<EnhancedSalesChannelService> logger)
    {
        _repository = repository;
    }

    /// <summary>Get sales channel by ID.</summary>
    public async Task<EnhancedSalesChannel?> GetByIdAsync(string id)
    {
        return await _repository.GetByIdAsync(id);
    }

    /// <summary>List sales channels with filtering and pagination.</summary>
    public async Task<List<EnhancedSalesChannel>> ListAsync(
        int page = 1,
        int pageSize = 20,
        SalesChannelType? type = null,
        bool? isActive = null)
    {
        return await _repository.ListAsync(page, pageSize, type, isActive);
    }

    /// <summary>Create a new sales channel.</summary>
    public async Task<EnhancedSalesChannel?> CreateAsync(EnhancedSalesChannel channel)
    {
        // Whitespace-only names are rejected as well as null and empty ones.
        if (string.IsNullOrWhiteSpace(channel.Name))
            throw new ArgumentException("Channel name is required");

        // Check if channel with same name already exists
        var existing = (await _repository.ListAsync(1, int.MaxValue))
            .FirstOrDefault(c => c.Name.Equals(channel.Name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            throw new InvalidOperationException($"Channel with name '{channel.Name}' already exists");

        return await _repository.CreateAsync(channel);
    }

    /// <summary>Update sales channel with validation.</summary>
    public async Task<bool> UpdateAsync(EnhancedSalesChannel channel)
    {
        // The id is checked only for presence; an unknown id is left to the repository's false
        // result.
        if (string.IsNullOrWhiteSpace(channel.Id))
            throw new ArgumentException("Channel ID is required");

        return await _repository.UpdateAsync(channel);
    }

    /// <summary>Delete sales channel by ID.</summary>
    public async Task<bool> DeleteAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Channel ID is required");

        return await _repository.DeleteAsync(id);
    }

    /// <summary>Get total count of sales channels.</summary>
    public async Task<int> GetTotalChannelCount()
    {
        return await _repository.CountAsync();
    }

    /// <summary>Get total revenue across all channels.</summary>
    public async Task<decimal> GetTotalRevenue()
    {
        return await _repository.TotalRevenueAsync();
    }

    /// <summary>Get all active sales channels.</summary>
    public async Task<List<EnhancedSalesChannel>> GetActiveChannels()
    {
        // int.MaxValue as the page size returns every active channel in one page.
        return await _repository.ListAsync(1, int.MaxValue, isActive: true);
    }
}
