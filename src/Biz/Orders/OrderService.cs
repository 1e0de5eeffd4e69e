using Microsoft.Extensions.Logging;
using TorroZo.Biz.Orders;
using TorroZo.Data.Platform;
using TorroZo.Services.Platform.Caching;
using TorroZo.Validation;

namespace TorroZo.Services.Platform.Biz.Orders;

/// <summary>
/// Orders are cached under two keys, id and order number, each for 5 minutes. Every successful
/// write must evict both.
/// </summary>
public class OrderService : IScopedService, IOEliteService
{
    private readonly IOrderRepository _repository;
    private readonly IPlatformCacheService _cache;
    private readonly ILogger<OrderService> _logger;

    public OrderService(
        IOrderRepository repository,
        IPlatformCacheService cache,
        ILogger<OrderService> logger)
    {
        _repository = repository;
        _cache = cache;
        _logger = logger;
    }

    public async Task<Order?> GetByIdAsync(string id)
    {
        return await _cache.GetOrSetAsync(
            CacheKeys.OrderByIdKey(id),
            async () =>
            {
                _logger.LogDebug("Cache miss for order {OrderId}, fetching from database", id);
                return await _repository.GetByIdAsync(id);
            },
            expiry: TimeSpan.FromMinutes(5));
    }

    public async Task<Order?> GetByOrderNumberAsync(string orderNumber)
    {
        return await _cache.GetOrSetAsync(
            CacheKeys.OrderByOrderNumberKey(orderNumber),
            async () =>
            {
                _logger.LogDebug("Cache miss for order number {OrderNumber}, fetching from database", orderNumber);
                return await _repository.GetByOrderNumberAsync(orderNumber);
            },
            expiry: TimeSpan.FromMinutes(5));
    }

    public async Task<List<Order>> ListAsync(int page = 1, int pageSize = 20, string? customerId = null, OrderStatus? status = null)
    {
        // Don't cache list queries as they're too dynamic
        return await _repository.ListAsync(page, pageSize, customerId, status);
    }

    public async Task<Order?> CreateAsync(Order order)
    {
        var result = await _repository.CreateAsync(order);
        
        // Pre-cache the new order
        if (result != null)
        {
            // Only the order-number key is pre-filled here. The first GetByIdAsync for a new order
            // still goes to the repository.
            await _cache.SetAsync(
                CacheKeys.OrderByOrderNumberKey(result.OrderNumber),
                result,
                expiry: TimeSpan.FromMinutes(5));
        }
        
        return result;
    }

    public async Task<bool> UpdateAsync(Order order)
    {
        var result = await _repository.UpdateAsync(order);
        
        // Invalidate both caches on update
        if (result)
        {
            // Both keys are evicted because an update may be read through either lookup.
            await _cache.RemoveAsync(CacheKeys.OrderByIdKey(order.Id.ToString()));
            await _cache.RemoveAsync(CacheKeys.OrderByOrderNumberKey(order.OrderNumber));
        }
        
        return result;
    }

    public async Task<bool> DeleteAsync(string id)
    {
        var existing = await _repository.GetByIdAsync(id);
        var result = await _repository.DeleteAsync(id);
        
        // Invalidate cache on delete
        if (result)
        {
            // Both keys are evicted; the order number is read before the delete.
            await _cache.RemoveAsync(CacheKeys.OrderByIdKey(id));
            if (existing != null)
                await _cache.RemoveAsync(CacheKeys.OrderByOrderNumberKey(existing.OrderNumber));
        }
        
        return result;
    }

    /// <summary>
    /// Cancels an order by transitioning it to Canceled status.
    /// Validates that the status transition is allowed before updating.
    /// </summary>
    public async Task<Order?> CancelOrderAsync(string orderId)
    {
        var order = await _repository.GetByIdAsync(orderId);
        if (order == null)
            return null;

        // Validate transition to Canceled
        var validationError = order.Status.ValidateStatusTransition(OrderStatus.Canceled);
        // A non-empty message from ValidateStatusTransition means the move to Canceled is not
        // allowed. The caller gets null, not the reason.
        if (!string.IsNullOrEmpty(validationError))
            return null; // Cannot cancel order

        // Perform status update
        order.Status = OrderStatus.Canceled;
        var updated = await _repository.UpdateAsync(order);

        // Invalidate caches on successful update
        if (updated)
        {
            await _cache.RemoveAsync(CacheKeys.OrderByIdKey(order.Id.ToString()));
            await _cache.RemoveAsync(CacheKeys.OrderByOrderNumberKey(order.OrderNumber));
        }

        // The order is returned with Canceled set only when the repository update succeeds.
        return updated ? order : null;
    }

    /// <summary>
    /// Fulfills an order by transitioning it to Fulfilled status.
    /// Only orders with Paid status can transition to Fulfilled (domain rule).
    /// </summary>
    public async Task<Order?> FulfillOrderAsync(string orderId)
    {
        var order = await _repository.GetByIdAsync(orderId);
        if (order == null)
            return null;

        // Fulfillment requires Paid status
        if (order.Status != OrderStatus.Paid)
            return null;

        // Perform status update
        order.Status = OrderStatus.Fulfilled;
        var updated = await _repository.UpdateAsync(order);

        // Invalidate caches on successful update
        if (updated)
        {
            await _cache.RemoveAsync(CacheKeys.OrderByIdKey(order.Id.ToString()));
            await _cache.RemoveAsync(CacheKeys.OrderByOrderNumberKey(order.OrderNumber));
        }

        return updated ? order : null;
    }
}
