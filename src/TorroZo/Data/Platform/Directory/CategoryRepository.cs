/*
 * Reads and writes one merchant's category tree for one category data type, keeping every query
 * scoped by OwnerMerchantId. Tree walks load the merchant's whole category set once with
 * GetAllAsync and follow ParentId links in memory, so a walk costs one query however deep the tree
 * is. Create and update hide the base versions so both return the category, with update giving
 * null when the base reports no match.
 */
using TorroZo.Common.Platform.Directory;

namespace TorroZo.Data.Platform.Directory;

/// <summary>Merchants' category trees of one kind; siblings come in sort order. A null purpose matches any.</summary>
public class CategoryRepository<T>(PlatformDb db) : PlatformRepository<Category<T>>(db) where T : CategoryData
{
    /// <summary>
    /// Siblings under one parent in SortOrder; the purpose condition is skipped when purpose is
    /// null.
    /// </summary>
    public Task<List<Category<T>>> GetByParentIdAsync(DbObjectId merchantId, DbObjectId? parentId, string? purpose)
        => Db.GetQuery<Category<T>>().Where(c => c.OwnerMerchantId == merchantId && c.ParentId == parentId
                                                 && (purpose == null || c.Purpose == purpose))
            .OrderBy(c => c.SortOrder).ToListAsync();

    public Task<List<Category<T>>> GetAllAsync(DbObjectId merchantId, string? purpose)
        => Db.GetQuery<Category<T>>().Where(c => c.OwnerMerchantId == merchantId && (purpose == null || c.Purpose == purpose))
            .OrderBy(c => c.SortOrder).ToListAsync();

    public Task<Category<T>?> GetByIdAsync(DbObjectId id, DbObjectId merchantId)
        => Db.GetQuery<Category<T>>().Where(c => c.Id == id && c.OwnerMerchantId == merchantId).FetchAsync();

    /// <summary>The category and its ancestors, root first; empty when there is no such category.</summary>
    public async Task<List<Category<T>>> GetCategoryWithAncestorsAsync(DbObjectId id, DbObjectId merchantId)
    {
        // A null purpose loads every category of the merchant, so the chain is followed whatever
        // purpose each link has.
        var byId = (await GetAllAsync(merchantId, null)).ToDictionary(c => c.Id);
        var path = new List<Category<T>>();
        // Walks up by ParentId, inserting each category at the front so the root ends first.
        // Remove both finds the entry and takes it out, so a cycle in the data stops the loop.
        // Example: C under B under root A gives [A, B, C]; an unknown id gives an empty list.
        for (DbObjectId? next = id; next is { } key && byId.Remove(key, out var category); next = category.ParentId)
            path.Insert(0, category);
        return path;
    }

    /// <summary>Every category below this one, level by level; not the category itself.</summary>
    public async Task<List<Category<T>>> GetDescendantsAsync(DbObjectId id, DbObjectId merchantId)
    {
        var all = await GetAllAsync(merchantId, null);
        var descendants = new List<Category<T>>();
        var parents = new HashSet<DbObjectId> { id };
        // Breadth-first: each level holds the categories whose parent is among the previous
        // level's ids, and the loop ends on an empty level. Later levels also drop categories
        // already gathered, so a loop back into the found set ends the walk.
        for (var level = all.Where(c => c.ParentId is { } p && parents.Contains(p)).ToList(); level.Count > 0;
             level = all.Where(c => c.ParentId is { } p && parents.Contains(p) && !descendants.Contains(c)).ToList())
        {
            descendants.AddRange(level);
            // Only the newest level's ids become parents, so each pass looks exactly one level
            // further down.
            parents = level.Select(c => c.Id).ToHashSet();
        }
        return descendants;
    }

    /// <summary>
    /// Hides the base method with new, so a call through a base-typed reference still reaches the
    /// base version.
    /// </summary>
    public new async Task<Category<T>?> CreateAsync(Category<T> category) => await base.CreateAsync(category);

    /// <summary>Replaces the stored category; null when there is none.</summary>
    public new async Task<Category<T>?> UpdateAsync(Category<T> category) => await base.UpdateAsync(category) ? category : null;

    /// <summary>
    /// Deletes only within the merchant; true when at least one document was removed.
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId)
        => (await Db.GetQuery<Category<T>>().Where(c => c.Id == id && c.OwnerMerchantId == merchantId).DeleteAsync()).DeletedCount > 0;
}
