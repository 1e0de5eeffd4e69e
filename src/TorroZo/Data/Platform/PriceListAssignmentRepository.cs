/*
 * Price list assignments are queried through the shared platform repository base, which also
 * supplies the by-id, create and delete members the interface asks for. The lookups by customer
 * and by customer group sort newest first by CreatedAt before fetching one, so the latest
 * assignment is the one returned.
 */
using TorroZo.Biz.Pricing;

namespace TorroZo.Data.Platform;

/// <summary>Price list assignments, to a customer or to a customer group; the latest one counts.</summary>
public interface IPriceListAssignmentRepository
{
    Task<PriceListAssignment?> GetByIdAsync(string id);
    Task<List<PriceListAssignment>> ListAsync(string? priceListId, string? customerId, string? customerGroupId);
    Task<PriceListAssignment> CreateAsync(PriceListAssignment assignment);
    Task<bool> DeleteAsync(string id);
    Task<PriceListAssignment?> GetByCustomerAsync(string customerId);
    Task<PriceListAssignment?> GetByCustomerGroupAsync(string customerGroupId);
}

public class PriceListAssignmentRepository(PlatformDb db)
    : PlatformRepository<PriceListAssignment>(db), IPriceListAssignmentRepository
{
    /// <summary>
    /// Each null filter is skipped and the rest are combined with AND, so passing all nulls lists
    /// every assignment. The price list id is compared as its ToString form, so the argument must
    /// match that text exactly.
    /// </summary>
    public Task<List<PriceListAssignment>> ListAsync(string? priceListId, string? customerId, string? customerGroupId)
        => Db.GetQuery<PriceListAssignment>().Where(a => (priceListId == null || a.PriceListId.ToString() == priceListId)
                                                         && (customerId == null || a.CustomerId == customerId)
                                                         && (customerGroupId == null || a.CustomerGroupId == customerGroupId))
            .ToListAsync();

    /// <summary>
    /// No assignment for the customer gives null; with several, the descending sort puts the latest
    /// CreatedAt first for the single fetched result.
    /// </summary>
    public Task<PriceListAssignment?> GetByCustomerAsync(string customerId)
        => Db.GetQuery<PriceListAssignment>().Where(a => a.CustomerId == customerId).OrderByDescending(a => a.CreatedAt).FetchAsync();

    public Task<PriceListAssignment?> GetByCustomerGroupAsync(string customerGroupId)
        => Db.GetQuery<PriceListAssignment>().Where(a => a.CustomerGroupId == customerGroupId).OrderByDescending(a => a.CreatedAt).FetchAsync();
}
