namespace TorroZo.Data.Platform.Biz.Marketing;

/// <summary>
/// Writes of an entity type other than a repository's own (e.g. the lead-scoring rules of the lead
/// score repository), done as <see cref="PlatformRepository{T}"/> does them.
/// </summary>
internal static class PlatformDbDocuments
{
    /// <summary>Stores the entity, giving it a new id and creation time when it has none.</summary>
    public static async Task<T> InsertNewAsync<T>(this PlatformDb db, T entity) where T : BaseEntity
    {
        if (entity.Id == DbObjectId.Empty)
            entity.Id = DbObjectId.NewId();
        if (entity.CreatedOnUtc == default)
            entity.CreatedOnUtc = DateTime.UtcNow;
        if (entity.CreatedAt == default)
            entity.CreatedAt = entity.CreatedOnUtc;
        await db.GetCollection<T>().InsertOneAsync(entity);
        return entity;
    }

    /// <summary>Replaces the stored entity of the same id; false when there is none.</summary>
    public static async Task<bool> ReplaceAsync<T>(this PlatformDb db, T entity) where T : BaseEntity
        => await db.GetMongoDbCollection<T>().ReplaceOneAsync(e => e.Id == entity.Id, entity) > 0;
}
