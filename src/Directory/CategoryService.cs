/*
 * Manages a merchant's tree of categories, each carrying a CategoryData payload of type T, over
 * CategoryRepository. Reads pass merchantId to the repository, and root listings can be expanded
 * into a full tree by BuildHierarchy, which links every category of the merchant to its sorted
 * children. UpdateCategoryAsync and MoveCategoryAsync both reject a new parent found among the
 * category's descendants, and DeleteCategoryAsync refuses any category that still has direct
 * children, so the tree keeps no cycles and no orphaned subtrees.
 */
using TorroZo.Common.Platform.Directory;
using TorroZo.Data.Platform.Directory;

namespace TorroZo.Services.Platform.Directory;

public class CategoryService<T> : IOEliteService
    where T : CategoryData
{
    private readonly CategoryRepository<T> _categoryRepository;

    public CategoryService(CategoryRepository<T> categoryRepository)
    {
        _categoryRepository = categoryRepository;
    }

    #region Category Methods

    public async Task<List<Category<T>>> GetCategoriesAsync(DbObjectId merchantId,
        DbObjectId? parentId = null,
        string? purpose = null,
        bool includeHierarchy = true)
    {
        List<Category<T>> categories;

        if (parentId is null)
        {
            categories = await _categoryRepository.GetByParentIdAsync(merchantId, null, purpose);
        }
        else
        {
            categories = await _categoryRepository.GetByParentIdAsync(merchantId, parentId, purpose);
        }

        // If requested, build full hierarchy
        if (includeHierarchy && parentId is null)
        {
            // The tree is only built for a root listing; a query for the children of a given
            // parent returns them without Children being filled in by this method.
            var allCategories = await _categoryRepository.GetAllAsync(merchantId, purpose);
            categories = BuildHierarchy(categories, allCategories);
        }

        return categories;
    }

    public async Task<Category<T>?> GetCategoryByIdAsync(DbObjectId categoryId, DbObjectId merchantId)
    {
        return await _categoryRepository.GetByIdAsync(categoryId, merchantId);
    }

    public async Task<List<Category<T>>> GetCategoryWithAncestorsAsync(DbObjectId categoryId, DbObjectId merchantId)
    {
        return await _categoryRepository.GetCategoryWithAncestorsAsync(categoryId, merchantId);
    }

    public async Task<List<Category<T>>> GetDescendantsAsync(DbObjectId categoryId, DbObjectId merchantId)
    {
        return await _categoryRepository.GetDescendantsAsync(categoryId, merchantId);
    }

    public async Task<Category<T>> CreateCategoryAsync(Category<T> category, DbObjectId merchantId)
    {
        category.OwnerMerchantId = merchantId;
        var created = await _categoryRepository.CreateAsync(category);
        // A null result from the repository becomes an exception, so callers always get a non-null
        // category back.
        if (created is null)
            throw new InvalidOperationException("Failed to create category");

        return created;
    }

    public async Task<Category<T>?> UpdateCategoryAsync(DbObjectId categoryId,
        Category<T> updates, DbObjectId merchantId)
    {
        var category = await _categoryRepository.GetByIdAsync(categoryId, merchantId);
        if (category is null)
            return null;

        // Update fields
        category.Name = updates.Name ?? category.Name;
        // Name, Purpose and CategoryData keep their stored values when the update leaves them
        // null, but SortOrder and ParentId are always overwritten, so a null ParentId makes the
        // category a root.
        category.SortOrder = updates.SortOrder;
        // ParentId gets the same descendant check MoveCategoryAsync performs, to avoid cycles.
        if (updates.ParentId is not null && !updates.ParentId.Value.IsNullOrEmpty()
            && (await _categoryRepository.GetDescendantsAsync(categoryId, merchantId)).Any(d => d.Id == updates.ParentId.Value))
            throw new InvalidOperationException("Cannot move category under its own descendant");
        category.ParentId = updates.ParentId;
        category.Purpose = updates.Purpose ?? category.Purpose;
        category.CategoryData = updates.CategoryData ?? category.CategoryData;

        return await _categoryRepository.UpdateAsync(category);
    }

    public async Task<bool> DeleteCategoryAsync(DbObjectId categoryId, DbObjectId merchantId)
    {
        // Only direct children are checked; a category with any child is refused with an exception
        // rather than a false result.
        var children = await _categoryRepository.GetByParentIdAsync(merchantId, categoryId, null);
        if (children.Any())
        {
            throw new InvalidOperationException("Cannot delete category with subcategories");
        }

        return await _categoryRepository.DeleteAsync(categoryId, merchantId);
    }

    public async Task<Category<T>?> MoveCategoryAsync(DbObjectId categoryId,
        DbObjectId? newParentId, DbObjectId merchantId)
    {
        var category = await _categoryRepository.GetByIdAsync(categoryId, merchantId);
        if (category is null)
            return null;

        // Check that new parent is not a descendant (to avoid circular references)
        if (newParentId is not null && !newParentId.Value.IsNullOrEmpty())
        {
            var descendants = await _categoryRepository.GetDescendantsAsync(categoryId, merchantId);
            // Example: moving A under C, where C is A's grandchild, finds C among A's descendants
            // and throws, since A would otherwise become its own ancestor.
            if (descendants.Any(d => d.Id == newParentId.Value))
            {
                throw new InvalidOperationException("Cannot move category under its own descendant");
            }
        }

        // A null or empty newParentId skips the descendant check and is stored as given.
        category.ParentId = newParentId;
        return await _categoryRepository.UpdateAsync(category);
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Works on the instances in allCategories: each gets its Children list sorted by SortOrder, or
    /// null when it has none. Example: root A with children B (SortOrder 2) and C (SortOrder 1)
    /// ends up with A.Children = [C, B]. Categories whose parent is absent from allCategories are
    /// grouped but never attached, and duplicate ids make ToDictionary throw.
    /// </summary>
    private List<Category<T>> BuildHierarchy(List<Category<T>> rootCategories,
        List<Category<T>> allCategories)
    {
        // Build dictionary for quick lookup
        var categoryDict = allCategories.ToDictionary(c => c.Id);

        // Build parent-child relationships
        var childrenByParent = new Dictionary<DbObjectId, List<Category<T>>>();
        foreach (var category in allCategories)
        {
            if (category.ParentId is not null && !category.ParentId.Value.IsNullOrEmpty())
            {
                if (!childrenByParent.ContainsKey(category.ParentId.Value))
                    childrenByParent[category.ParentId.Value] = new List<Category<T>>();
                childrenByParent[category.ParentId.Value].Add(category);
            }
        }

        // Sort categories by sort order
        foreach (var children in childrenByParent.Values)
        {
            // List.Sort is not stable, so children with equal SortOrder may come out in any order.
            children.Sort((a, b) => a.SortOrder.CompareTo(b.SortOrder));
        }

        foreach (var category in allCategories)
            category.Children = childrenByParent.GetValueOrDefault(category.Id);

        // The roots are handed back as their copies in the tree, which carry the children.
        return rootCategories.Select(r => categoryDict.GetValueOrDefault(r.Id, r)).ToList();
    }

    #endregion
}
