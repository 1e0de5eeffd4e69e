/*
 * Order storage built on PlatformRepository, which supplies get by id, create, update and delete;
 * this class adds a lookup by order number and paged lists filtered by customer and status, both
 * through PageAsync.
 */
using TorroZo.Biz.Orders;

namespace TorroZo.Data.Platform;

/// <summary>Orders, found by id or order number and listed by customer and status.</summary>
public interface IOrderRepository
{
    Task<Order?> GetByIdAsync(string id);
    Task<Order?> GetByOrderNumberAsync(string orderNumber);
    Task<List<Order>> ListAsync(int page, int pageSize, string? customerId, OrderStatus? status);
    Task<Order> CreateAsync(Order order);
    Task<bool> UpdateAsync(Order order);
    Task<bool> DeleteAsync(string id);
    Task<List<Order>> GetByCustomerIdAsync(string customerId, int page, int pageSize);
}

public class OrderRepository(PlatformDb db) : PlatformRepository<Order>(db), IOrderRepository
{
    public Task<Order?> GetByOrderNumberAsync(string orderNumber)
        => Db.GetQuery<Order>().Where(o => o.OrderNumber == orderNumber).FetchAsync();

    public Task<List<Order>> ListAsync(int page, int pageSize, string? customerId, OrderStatus? status)
        => PageAsync(page, pageSize, o => (customerId == null || o.CustomerId == customerId) && (status == null || o.Status == status));

    /// <summary>
    /// Gives the same orders as ListAsync with a null status, but the customer comes first in the
    /// argument order.
    /// </summary>
    public Task<List<Order>> GetByCustomerIdAsync(string customerId, int page, int pageSize)
        => PageAsync(page, pageSize, o => o.CustomerId == customerId);
}
