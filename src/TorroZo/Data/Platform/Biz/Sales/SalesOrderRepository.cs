/*
 * Stores sales orders and reads them within their owning merchant. A search first turns contact
 * email or phone into a set of customer ids, then filters orders by that set and the other query
 * fields. Single-order reads, status changes and deletes match order id and merchant id together,
 * and a status change is saved through the stamping UpdateAsync.
 */
using TorroZo.Biz.Customers;
using TorroZo.Common.Platform.Biz.Sales;

namespace TorroZo.Data.Platform.Biz.Sales;

/// <summary>Sales orders, per merchant.</summary>
public class SalesOrderRepository(PlatformDb db) : PlatformRepository<SalesOrder>(db)
{
    /// <summary>
    /// The merchant's orders the query matches, sorted and paged as it asks, with the number of all matches.
    /// </summary>
    public async Task<SalesOrderCollection> SearchAsync(SalesOrderQuery query)
    {
        // Null when the query gives neither email nor phone, and the customer filter below is then
        // skipped; an empty set means contact details were given but matched no customer, so no
        // order matches.
        var customerIds = await CustomerIdsAsync(query.CustomerContactEmail, query.CustomerContactPhoneNumber);
        // A null or empty CustomerId and an empty MerchantId each drop their filter; a null
        // channel, date bound or status list does the same, and both date bounds are inclusive.
        var orders = Db.GetQuery<SalesOrder>()
            .Where(o => (query.CustomerId == null || query.CustomerId == DbObjectId.Empty || o.CustomerId == query.CustomerId)
                        && (query.MerchantId == DbObjectId.Empty || o.OwnerMerchantId == query.MerchantId)
                        && Matches(query.Search, o.OrderNumber, o.CustomerName)
                        && Matches(query.CustomerName, o.CustomerName)
                        && (customerIds == null || customerIds.Contains(o.CustomerId))
                        && (query.SalesChannelId == null || o.SalesChannelId == query.SalesChannelId)
                        && (query.CreatedOnUtcFrom == null || o.CreatedOnUtc >= query.CreatedOnUtcFrom)
                        && (query.CreatedOnUtcTo == null || o.CreatedOnUtc <= query.CreatedOnUtcTo)
                        && (query.OrderStatuses == null || query.OrderStatuses.Contains(o.OrderStatus)));
        var total = (int)await orders.CountAsync();
        // The sort text is split on spaces into a field name and an optional direction; a null
        // sort gives no words and so no field.
        var sort = query.Sort?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? [];
        // Underscores are removed and case is ignored, so "created_on_utc" finds the CreatedOnUtc
        // property; an unknown name leaves field null.
        var field = sort.Length > 0
            ? typeof(SalesOrder).GetProperties().FirstOrDefault(p => p.Name.Equals(sort[0].Replace("_", ""), StringComparison.OrdinalIgnoreCase))
            : null;
        if (field != null && sort.ElementAtOrDefault(1)?.Equals("asc", StringComparison.OrdinalIgnoreCase) == true)
            orders.OrderBy(o => field.GetValue(o));
        else if (field != null)
            orders.OrderByDescending(o => field.GetValue(o));
        if (query.PageSize > 0)
            orders.Skip(query.PageIndex * query.PageSize).Take(query.PageSize);
        return (await orders.ToListAsync()).ToBaseEntityCollection<SalesOrder, SalesOrderCollection>(total)!;
    }

    public Task<SalesOrder?> GetByIdAsync(DbObjectId orderId, DbObjectId merchantId)
        => Db.GetQuery<SalesOrder>().Where(o => o.Id == orderId && o.OwnerMerchantId == merchantId).FetchAsync();

    public Task<SalesOrder?> GetByOrderNumberAsync(string orderNumber, DbObjectId merchantId)
        => Db.GetQuery<SalesOrder>().Where(o => o.OrderNumber == orderNumber && o.OwnerMerchantId == merchantId).FetchAsync();

    /// <summary>Replaces the stored order and stamps its change time; null when there is none.</summary>
    public new async Task<SalesOrder?> UpdateAsync(SalesOrder order)
    {
        // Set before the write, so the caller's object carries the new time even when nothing was
        // stored and null comes back.
        order.ModifiedOnUtc = DateTime.UtcNow;
        return await base.UpdateAsync(order) ? order : null;
    }

    /// <summary>Sets the status of the merchant's order; null when the merchant has no such order.</summary>
    public async Task<SalesOrder?> UpdateStatusAsync(DbObjectId orderId, DbObjectId merchantId,
        TorroZo.Common.Platform.Biz.Sales.OrderStatus status)
    {
        // Order and merchant are matched together, so another merchant's order id gives null here.
        var order = await GetByIdAsync(orderId, merchantId);
        if (order == null)
            return null;
        order.OrderStatus = status;
        return await UpdateAsync(order);
    }

    /// <summary>
    /// True only when an order with this id and owned by this merchant was removed.
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId orderId, DbObjectId merchantId)
        => (await Db.GetQuery<SalesOrder>().Where(o => o.Id == orderId && o.OwnerMerchantId == merchantId).DeleteAsync()).DeletedCount > 0;

    /// <summary>The customers whose email and phone contain the given parts; null when neither is given.</summary>
    private async Task<HashSet<DbObjectId>?> CustomerIdsAsync(string? email, string? phone)
    {
        // Values that are only whitespace count as not given.
        if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(phone))
            return null;
        // When a phone part is given, customers without a phone never match, and the phone test is
        // a case-sensitive substring check.
        var customers = await Db.GetQuery<Customer>()
            .Where(c => Matches(email, c.Email) && (string.IsNullOrWhiteSpace(phone) || c.Phone != null && c.Phone.Contains(phone)))
            .ToListAsync();
        return customers.Select(c => c.Id).ToHashSet();
    }
}
