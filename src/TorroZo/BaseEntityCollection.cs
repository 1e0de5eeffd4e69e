namespace TorroZo;

/// <summary>
/// One page of entities, with the number of entities the whole query matched.
/// </summary>
public class BaseEntityCollection<T> : List<T>
{
    public int TotalCount { get; set; }

    /// <summary>The same count as <see cref="TotalCount"/>, under the name some callers read.</summary>
    public int TotalRecordsCount => TotalCount;
}

/// <summary>Turns a page of entities into its collection type.</summary>
public static class BaseEntityCollectionExtensions
{
    /// <summary>
    /// The items as a <typeparamref name="TCollection"/> carrying <paramref name="totalCount"/>; with
    /// <paramref name="nullWhenEmpty"/>, an empty page gives null.
    /// </summary>
    public static TCollection? ToBaseEntityCollection<TEntity, TCollection>(this List<TEntity> items, int totalCount,
        bool nullWhenEmpty = false) where TCollection : BaseEntityCollection<TEntity>, new()
    {
        if (nullWhenEmpty && items.Count == 0)
            return null;
        var collection = new TCollection { TotalCount = totalCount };
        collection.AddRange(items);
        return collection;
    }
}
