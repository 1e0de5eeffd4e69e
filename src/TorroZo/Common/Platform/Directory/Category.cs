namespace TorroZo.Common.Platform.Directory;

/// <summary>The data a kind of category carries; each kind derives from it.</summary>
public class CategoryData
{
}

/// <summary>A node of a merchant's category tree; a root has no parent.</summary>
public class Category<T> : BaseEntity where T : CategoryData
{
    public DbObjectId OwnerMerchantId { get; set; }

    public string? Name { get; set; }

    public int SortOrder { get; set; }

    public DbObjectId? ParentId { get; set; }

    /// <summary>What the tree is for (products, blog posts...); null matches any.</summary>
    public string? Purpose { get; set; }

    public T? CategoryData { get; set; }

    /// <summary>The child categories by sort order, filled when the tree is listed; null for a leaf.</summary>
    public List<Category<T>>? Children { get; set; }
}
