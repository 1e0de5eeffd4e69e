/*
 * Stores customer groups as tags that carry group data, always scoped to one merchant. Counting
 * and paging share one filter, so a page and its total agree. The lookups by id or name also
 * require the group data to be present, while delete matches on the id and merchant only.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Common.Platform.Directory;

namespace TorroZo.Data.Platform.Accounts;

/// <summary>Customer groups: tags of <see cref="CustomerGroupData"/> per merchant; names match in any case.</summary>
public class CustomerGroupRepository(PlatformDb db) : PlatformRepository<Tag<CustomerGroupData>>(db)
{
    public Task<long> CountAsync(DbObjectId merchantId, string? search, bool? isActive)
        => Db.GetQuery<Tag<CustomerGroupData>>().Where(Filter(merchantId, search, isActive)).CountAsync();

    public Task<List<Tag<CustomerGroupData>>> SearchAsync(DbObjectId merchantId, string? search, bool? isActive,
        string sortBy, bool ascending, int skip, int take)
    {
        var query = Db.GetQuery<Tag<CustomerGroupData>>().Where(Filter(merchantId, search, isActive));
        // Sorts by description only when sortBy is exactly "Description"; any other value falls
        // back to sorting by name, and ascending picks the direction.
        query = sortBy == "Description"
            ? ascending ? query.OrderBy(g => g.Description) : query.OrderByDescending(g => g.Description)
            : ascending ? query.OrderBy(g => g.Name) : query.OrderByDescending(g => g.Name);
        // Skip and take are applied after sorting, so skip 20 with take 10 gives the third page of
        // ten.
        return query.Skip(skip).Take(take).ToListAsync();
    }

    public Task<Tag<CustomerGroupData>?> GetByIdAsync(DbObjectId groupId, DbObjectId merchantId)
        => Db.GetQuery<Tag<CustomerGroupData>>().Where(g => g.Id == groupId && g.OwnerMerchantId == merchantId && g.TagData != null).FetchAsync();

    public Task<Tag<CustomerGroupData>?> GetByNameAsync(string name, DbObjectId merchantId)
        => Db.GetQuery<Tag<CustomerGroupData>>()
            .Where(g => g.OwnerMerchantId == merchantId && g.TagData != null && string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase))
            .FetchAsync();

    /// <summary>Replaces the stored group, or stores it when it is new.</summary>
    public async Task<Tag<CustomerGroupData>> SaveAsync(Tag<CustomerGroupData> group)
    {
        // The modification time is stamped before the update is tried, so a group that ends up
        // being created also carries it.
        group.ModifiedOnUtc = DateTime.UtcNow;
        // Tries the update first and creates the group only when the update reports false.
        return await UpdateAsync(group) ? group : await CreateAsync(group);
    }

    public async Task<bool> DeleteAsync(DbObjectId groupId, DbObjectId merchantId)
        => (await Db.GetQuery<Tag<CustomerGroupData>>().Where(g => g.Id == groupId && g.OwnerMerchantId == merchantId).DeleteAsync()).DeletedCount > 0;

    /// <summary>
    /// A null isActive leaves status out of the filter; true keeps only Active groups and false
    /// keeps groups with any other status.
    /// </summary>
    private static System.Linq.Expressions.Expression<Func<Tag<CustomerGroupData>, bool>> Filter(DbObjectId merchantId, string? search, bool? isActive)
        => g => g.OwnerMerchantId == merchantId && g.TagData != null
                && Matches(search, g.Name, g.Description)
                && (isActive == null || (g.Status == EntityStatus.Active) == isActive);
}
