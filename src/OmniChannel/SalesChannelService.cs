/*
 * Manages sales channels for merchants: it creates, updates, deletes, reads, filters and reports
 * on them, and marks them as synchronized, all through an injected channel repository. Each public
 * method follows the same path: it loads or receives the input, applies a tenant check or filter
 * based on the request context's merchant id, calls the repository, and in its catch block logs
 * the error and rethrows it. A context with a merchant id confines the caller to that merchant. A
 * context with no merchant id, or no context on the methods where it is optional, skips the check,
 * and the requested merchant id passes through as given.
 */
using TorroZo.Common.Exceptions;
using TorroZo.Common.Platform.Biz.Sales;
using TorroZo.Common.Platform.OmniChannel;
using TorroZo.Common.Security;
using TorroZo.Data.Platform.OmniChannel;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.OmniChannel;

/// <summary>
/// Holds no state of its own beyond the repository and logger, so every call reads fresh data from
/// the repository.
/// </summary>
public class SalesChannelService : ISalesChannelService
{
    private readonly ISalesChannelRepository _repository;
    private readonly ILogger<SalesChannelService> _logger;

    public SalesChannelService(ISalesChannelRepository repository, ILogger<SalesChannelService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// The DTO arrives as object and is cast here. Any other type, including null, raises
    /// ArgumentException, which the catch below logs and rethrows like any other error.
    /// </summary>
    public async Task<SalesChannel> CreateChannelAsync(object createDto, RequestContext? requestContext = null)
    {
        try
        {
            _logger.LogDebug("Creating enhanced sales channel: {@CreateDto}", createDto);

            var typedCreateDto = createDto as CreateEnhancedSalesChannelDto 
                ?? throw new ArgumentException("Invalid DTO type", nameof(createDto));

            // Validate request context and tenant access
            ValidateCreateRequest(typedCreateDto);

            // Mapping comes first and the flags are set afterwards, so IsActive and CreatedOnUtc
            // end up with these values whatever the mapper or DTO held. CreatedOnUtc is set only
            // on this path.
            var channel = MapFromCreateDto(typedCreateDto, requestContext);
            channel.IsActive = true;
            channel.CreatedOnUtc = DateTime.UtcNow;

            // The repository's returned channel, not the local object, is logged and returned, so
            // any id or value the store assigns comes from it.
            var result = await _repository.CreateAsync(channel);
            
            _logger.LogInformation("Created enhanced sales channel {ChannelId} for merchant {MerchantId}", 
                result.Id, result.OwnerMerchantId);
            
            return result;
        }
        catch (Exception ex)
        {
            // A bare throw rethrows the original exception with its stack trace, so callers see
            // the real error type, such as ValidationException or UnauthorizedAccessException.
            _logger.LogError(ex, "Error creating enhanced sales channel: {@CreateDto}", createDto);
            throw;
        }
    }

    /// <summary>
    /// In this overload requestContext is required and a missing channel raises NotFoundException,
    /// while the object-typed overload below raises InvalidOperationException.
    /// </summary>
    public async Task<SalesChannel> UpdateChannelAsync(DbObjectId channelId, UpdateEnhancedSalesChannelDto updateDto, RequestContext requestContext)
    {
        try
        {
            _logger.LogDebug("Updating enhanced sales channel {ChannelId}: {@UpdateDto}", channelId, updateDto);

            var existingChannel = await _repository.GetByIdAsync(channelId);
            if (existingChannel == null)
            {
                throw new NotFoundException($"Enhanced sales channel not found with ID: {channelId}");
            }

            // Validate tenant scope
            ValidateTenantAccess(existingChannel, requestContext);

            // The tenant check runs before ApplyUpdates, so a denied caller throws before the
            // loaded entity is changed or saved.
            ApplyUpdates(existingChannel, updateDto);
            
            var result = await _repository.UpdateAsync(existingChannel);
            
            _logger.LogInformation("Updated enhanced sales channel {ChannelId}", channelId);
            
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating enhanced sales channel {ChannelId}: {@UpdateDto}", channelId, updateDto);
            throw;
        }
    }

    /// <summary>
    /// With a null requestContext the tenant check is skipped and any existing channel can be
    /// deleted. A missing channel raises InvalidOperationException before any check.
    /// </summary>
    public async Task DeleteChannelAsync(DbObjectId channelId, RequestContext? requestContext = null)
    {
        try
        {
            _logger.LogDebug("Deleting enhanced sales channel {ChannelId}", channelId);
            
            // Get the existing channel for validation
            var existingChannel = await _repository.GetByIdAsync(channelId);
            if (existingChannel == null)
            {
                throw new InvalidOperationException($"Enhanced sales channel {channelId} not found");
            }

            // Validate tenant access for associated merchant
            if (requestContext != null) ValidateTenantAccess(existingChannel, requestContext);
            
            // Runs after the tenant check and before the delete, so an exception thrown here stops
            // the delete.
            await ValidateDeleteConstraints(channelId);
            
            await _repository.DeleteAsync(channelId);
            
            _logger.LogInformation("Deleted enhanced sales channel {ChannelId}", channelId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting enhanced sales channel {ChannelId}", channelId);
            throw;
        }
    }

    /// <summary>
    /// A missing id returns null without any check. A channel owned by another merchant throws
    /// UnauthorizedAccessException rather than returning null, so callers can tell the two cases
    /// apart.
    /// </summary>
    public async Task<SalesChannel?> GetChannelByIdAsync(DbObjectId channelId, RequestContext requestContext)
    {
        try
        {
            var channel = await _repository.GetByIdAsync(channelId);
            
            // Apply tenant filtering
            if (channel != null)
            {
                ValidateTenantAccess(channel, requestContext);
            }
            
            return channel;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting enhanced sales channel {ChannelId}", channelId);
            throw;
        }
    }

    /// <summary>
    /// A tenant-scoped caller who asks for another merchant's id is rejected with an exception,
    /// unlike the report methods below, which silently replace the id.
    /// </summary>
    public async Task<SalesChannelCollection> GetByMerchantAsync(DbObjectId merchantId, RequestContext requestContext)
    {
        try
        {
            // Apply tenant filtering - ensure user has access to this merchant
            ValidateMerchantAccess(merchantId, requestContext);
            
            return await _repository.GetByMerchantAsync(merchantId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting channels by merchant {MerchantId}", merchantId);
            throw;
        }
    }

    /// <summary>
    /// The merchant id may be replaced by the caller's own, while count goes to the repository
    /// unchanged.
    /// </summary>
    public async Task<SalesChannelCollection> GetTopPerformingChannelsAsync(DbObjectId? merchantId, int count, RequestContext requestContext)
    {
        try
        {
            // Apply tenant filtering
            var filteredMerchantId = ApplyTenantFiltering(merchantId, requestContext);
            
            return await _repository.GetTopPerformingChannelsAsync(filteredMerchantId, count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting top performing channels");
            throw;
        }
    }

    /// <summary>
    /// The date bounds, null or not, are forwarded unchanged; only the merchant id is filtered.
    /// </summary>
    public async Task<decimal> GetTotalRevenueAsync(DbObjectId? merchantId, DateTime? fromDate, DateTime? toDate, RequestContext requestContext)
    {
        try
        {
            // Apply tenant filtering
            var filteredMerchantId = ApplyTenantFiltering(merchantId, requestContext);
            
            return await _repository.GetTotalRevenueAsync(filteredMerchantId, fromDate, toDate);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting total revenue");
            throw;
        }
    }

    public async Task<Dictionary<SalesChannelType, decimal>> GetRevenueByChannelTypeAsync(DbObjectId? merchantId, DateTime? fromDate, DateTime? toDate, RequestContext requestContext)
    {
        try
        {
            // Apply tenant filtering
            var filteredMerchantId = ApplyTenantFiltering(merchantId, requestContext);
            
            return await _repository.GetRevenueByChannelTypeAsync(filteredMerchantId, fromDate, toDate);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting revenue by channel type");
            throw;
        }
    }

    /// <summary>
    /// One repository read is made per id before any change. An id owned by another merchant throws
    /// during this loop, so the bulk update is never called for the batch. An id with no stored
    /// channel skips the check, but the full list still goes to the repository. The returned bool
    /// is whatever the repository reports.
    /// </summary>
    public async Task<bool> BulkUpdateActiveStatusAsync(List<DbObjectId> channelIds, bool isActive, RequestContext requestContext)
    {
        try
        {
            _logger.LogDebug("Bulk updating active status for {Count} channels to {Status}", 
                channelIds.Count, isActive);
            
            // Validate tenant access for all channels
            foreach (var channelId in channelIds)
            {
                var channel = await _repository.GetByIdAsync(channelId);
                if (channel != null)
                {
                    ValidateTenantAccess(channel, requestContext);
                }
            }
            
            var result = await _repository.BulkUpdateActiveStatusAsync(channelIds, isActive);
            
            // Logs the number of ids requested, not a count of channels the repository actually
            // changed.
            _logger.LogInformation("Bulk updated active status for {Count} channels", channelIds.Count);
            
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error bulk updating channel active status");
            throw;
        }
    }

    #region Private Helper Methods

    /// <summary>
    /// The checks run in order and stop at the first failure. For example, a DTO with a non-blank
    /// name, Type Marketplace and a null MarketplacePlatform fails on the third check. Other
    /// channel types accept a null platform.
    /// </summary>
    private void ValidateCreateRequest(CreateEnhancedSalesChannelDto createDto)
    {
        if (string.IsNullOrWhiteSpace(createDto.Name))
        {
            throw new ValidationException("Channel name is required");
        }

        if (createDto.Type == SalesChannelType.Unknown)
        {
            throw new ValidationException("Valid channel type is required");
        }

        // Validate channel type-specific requirements
        if (createDto.Type == SalesChannelType.Marketplace)
        {
            if (createDto.MarketplacePlatform == null)
            {
                throw new ValidationException("Marketplace platform is required for marketplace channels");
            }
        }
    }

    /// <summary>
    /// If the context merchant is M1 and the channel owner is M2, this throws. If the context
    /// merchant is null, every channel passes.
    /// </summary>
    private void ValidateTenantAccess(SalesChannel channel, RequestContext requestContext)
    {
        // Ensure user can only access channels for their tenant
        if (requestContext.MerchantId != null && channel.OwnerMerchantId != requestContext.MerchantId)
        {
            throw new UnauthorizedAccessException("Access denied to this sales channel");
        }
    }

    /// <summary>
    /// GetValueOrDefault is only reached after the null check has passed, so it yields the
    /// context's actual merchant id.
    /// </summary>
    private void ValidateMerchantAccess(DbObjectId merchantId, RequestContext requestContext)
    {
        // Ensure user can only access their own merchant's data
        if (requestContext.MerchantId != null && merchantId != requestContext.MerchantId.GetValueOrDefault())
        {
            throw new UnauthorizedAccessException("Access denied to this merchant");
        }
    }

    /// <summary>
    /// With context merchant M1 and requested M2 (or null), this returns M1. With no context
    /// merchant and requested M2, it returns M2. With both null, null is passed on to the
    /// repository.
    /// </summary>
    private DbObjectId? ApplyTenantFiltering(DbObjectId? requestedMerchantId, RequestContext requestContext)
    {
        // If user is tenant-scoped, force their merchant ID
        if (requestContext.MerchantId != null)
        {
            return requestContext.MerchantId.Value;
        }

        // Otherwise use requested merchant ID (for admin users)
        return requestedMerchantId;
    }

    private async Task ValidateDeleteConstraints(DbObjectId channelId)
    {
    }
    #endregion

    #region Private Helper Methods

    /// <summary>
    /// The context merchant takes precedence over the DTO's owner: context M1 with DTO owner M2
    /// gives M1. The DTO owner is used only when there is no context or its merchant is null. Null
    /// settings objects are replaced with new default instances, so a stored channel never has them
    /// null from this path. Revenue and order counters start at zero and LastSyncUtc starts unset.
    /// </summary>
    private SalesChannel MapFromCreateDto(CreateEnhancedSalesChannelDto createDto, RequestContext? requestContext)
    {
        return new SalesChannel
        {
            OwnerMerchantId = requestContext?.MerchantId ?? createDto.OwnerMerchantId,
            Name = createDto.Name,
            Description = createDto.Description,
            ChannelType = createDto.Type,
            MarketplacePlatform = createDto.MarketplacePlatform,
            Website = createDto.Website,
            ContactEmail = createDto.ContactEmail,
            
            // Enhanced settings
            Capabilities = createDto.Capabilities ?? new SalesChannelCapabilities(),
            CommissionStructure = createDto.CommissionStructure ?? new SalesChannelCommissionStructure(),
            IntegrationSettings = createDto.IntegrationSettings ?? new IntegrationSettings(),
            SyncSettings = createDto.SyncSettings ?? new SyncSettings(),
            
            IsActive = true,
            TotalRevenue = 0,
            TotalOrders = 0,
            LastSyncUtc = null
        };
    }

    /// <summary>
    /// Only null leaves a field unchanged. An empty string is written as given, and IsActive false
    /// is applied because HasValue is true. The create-time name and type checks do not run here.
    /// ChannelType and MarketplacePlatform have no update path, so they keep their creation values.
    /// Settings objects are replaced whole, not merged.
    /// </summary>
    private void ApplyUpdates(SalesChannel channel, UpdateEnhancedSalesChannelDto updateDto)
    {
        if (updateDto.Name != null) channel.Name = updateDto.Name;
        if (updateDto.Description != null) channel.Description = updateDto.Description;
        if (updateDto.Website != null) channel.Website = updateDto.Website;
        if (updateDto.ContactEmail != null) channel.ContactEmail = updateDto.ContactEmail;
        if (updateDto.IsActive.HasValue) channel.IsActive = updateDto.IsActive.Value;

        // Enhanced settings updates
        if (updateDto.Capabilities != null) channel.Capabilities = updateDto.Capabilities;
        if (updateDto.CommissionStructure != null) channel.CommissionStructure = updateDto.CommissionStructure;
        if (updateDto.IntegrationSettings != null) channel.IntegrationSettings = updateDto.IntegrationSettings;
        if (updateDto.SyncSettings != null) channel.SyncSettings = updateDto.SyncSettings;
    }

    /// <summary>
    /// The merchant filter is applied only when a context is supplied. All other filters, paging
    /// (default page 1, size 50) and the sort strings are forwarded to the repository unchanged.
    /// </summary>
    public async Task<SalesChannelCollection> GetChannelsAsync(
        DbObjectId? ownerMerchantId = null,
        SalesChannelType? channelType = null,
        TorroZo.Common.Platform.ProductFeeds.ProductFeedType? marketplacePlatform = null,
        bool? isActive = null,
        bool? orderSyncEnabled = null,
        bool? inventorySyncEnabled = null,
        decimal? minRevenue = null,
        int? minOrders = null,
        int page = 1,
        int pageSize = 50,
        string? sortBy = null,
        string? sortDirection = null,
        RequestContext? requestContext = null)
    {
        try
        {
            _logger.LogDebug("Getting enhanced sales channels with filters");

            // Apply tenant filtering
            if (requestContext != null)
            {
                ownerMerchantId = ApplyTenantFiltering(ownerMerchantId, requestContext);
            }
            
            return await _repository.GetChannelsAsync(
                ownerMerchantId, channelType, marketplacePlatform, isActive, orderSyncEnabled,
                inventorySyncEnabled, minRevenue, minOrders, page, pageSize, sortBy, sortDirection);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting enhanced sales channels");
            throw;
        }
    }

    /// <summary>
    /// Object-typed overload. A non-matching DTO raises ArgumentException before any read. A null
    /// requestContext skips the tenant check, and a missing channel raises
    /// InvalidOperationException.
    /// </summary>
    public async Task<SalesChannel> UpdateChannelAsync(DbObjectId id, object updateDto, RequestContext? requestContext = null)
    {
        try
        {
            _logger.LogDebug("Updating enhanced sales channel {ChannelId}: {@UpdateDto}", id, updateDto);
            
            var typedUpdateDto = updateDto as UpdateEnhancedSalesChannelDto 
                ?? throw new ArgumentException("Invalid DTO type", nameof(updateDto));
            
            var existingChannel = await _repository.GetByIdAsync(id);
            if (existingChannel == null)
            {
                throw new InvalidOperationException($"Enhanced sales channel {id} not found");
            }

            // Validate tenant scope
            if (requestContext != null)
            {
                ValidateTenantAccess(existingChannel, requestContext);
            }

            ApplyUpdates(existingChannel, typedUpdateDto);
            var result = await _repository.UpdateAsync(existingChannel);
            
            _logger.LogDebug("Enhanced sales channel {ChannelId} updated successfully", id);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating enhanced sales channel {ChannelId}", id);
            throw;
        }
    }

    /// <summary>
    /// The merchant id is filtered the same way as in GetChannelsAsync. The logged count is the
    /// number of type groups, not the number of channels.
    /// </summary>
    public async Task<Dictionary<SalesChannelType, List<SalesChannel>>> GetChannelsGroupedByTypeAsync(DbObjectId? ownerMerchantId = null, RequestContext? requestContext = null)
    {
        try
        {
            _logger.LogDebug("Getting enhanced sales channels grouped by type");

            // Apply tenant filtering
            if (requestContext != null)
            {
                ownerMerchantId = ApplyTenantFiltering(ownerMerchantId, requestContext);
            }
            
            var result = await _repository.GetChannelsGroupedByTypeAsync(ownerMerchantId);
            
            _logger.LogDebug("Retrieved {GroupCount} channel type groups", result.Count);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting channels grouped by type");
            throw;
        }
    }

    /// <summary>
    /// The channel is loaded and tenant-checked before synchronizing, and a missing id raises
    /// InvalidOperationException. The return type is object because the result is an anonymous type
    /// built by the helper.
    /// </summary>
    public async Task<object> SynchronizeChannelAsync(DbObjectId id, RequestContext? requestContext = null)
    {
        try
        {
            _logger.LogDebug("Synchronizing enhanced sales channel {ChannelId}", id);
            
            var channel = await _repository.GetByIdAsync(id);
            if (channel == null)
            {
                throw new InvalidOperationException($"Enhanced sales channel {id} not found");
            }

            // Validate tenant scope
            if (requestContext != null)
            {
                ValidateTenantAccess(channel, requestContext);
            }

            var synchronizationResult = await PerformChannelSynchronization(channel, requestContext);
            
            _logger.LogDebug("Enhanced sales channel {ChannelId} synchronized successfully", id);
            return synchronizationResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error synchronizing enhanced sales channel {ChannelId}", id);
            throw;
        }
    }

    /// <summary>
    /// The returned object carries fixed status text and an OrdersSynced of zero. Its Timestamp and
    /// the stored LastSyncUtc come from two separate UtcNow reads, so they can differ slightly.
    /// </summary>
    private async Task<object> PerformChannelSynchronization(SalesChannel channel, RequestContext? requestContext)
    {
        var result = new
        {
            ChannelId = channel.Id,
            Status = "Completed",
            Timestamp = DateTime.UtcNow,
            OrdersSynced = 0,
            Message = "Channel synchronization completed successfully"
        };

        // Update last sync timestamp
        channel.LastSyncUtc = DateTime.UtcNow;
        // The channel is saved before the result is returned, so a repository failure propagates
        // to SynchronizeChannelAsync's catch and no result is returned.
        await _repository.UpdateAsync(channel);
        
        return result;
    }

    #endregion
}
