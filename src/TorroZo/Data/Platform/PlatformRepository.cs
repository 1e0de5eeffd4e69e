using System.Linq.Expressions;

namespace TorroZo.Data.Platform;

/// <summary>
/// The create, read, update and delete calls that every repository shares, by string id. An id
/// that is not a valid <see cref="DbObjectId"/> finds nothing.
/// </summary>
public abstract class PlatformRepository<T> : IScopedService where T : BaseEntity
{
    protected PlatformRepository(PlatformDb db)
    {
        Db = db;
    }

    protected PlatformDb Db { get; }

    private string? _tenantId;

    /// <summary>From now on, a read by id finds only entities of this tenant (their Region).</summary>
    public void BindTenant(string tenantId) => _tenantId = tenantId;

    public async Task<T?> GetByIdAsync(string id)
        => DbObjectId.TryParse(id, out var objectId)
            ? await Db.GetQuery<T>().Where(e => e.Id == objectId && (_tenantId == null || e.Region == _tenantId)).FetchAsync()
            : null;

    public Task<T?> GetByIdAsync(DbObjectId id) => GetByIdAsync(id.ToString());

    /// <summary>Stores the entity, giving it a new id and creation time when it has none.</summary>
    public async Task<T> CreateAsync(T entity)
    {
        if (entity.Id == DbObjectId.Empty)
            entity.Id = DbObjectId.NewId();
        if (entity.CreatedOnUtc == default)
            entity.CreatedOnUtc = DateTime.UtcNow;
        if (entity.CreatedAt == default)
            entity.CreatedAt = DateTime.UtcNow;
        await Db.GetCollection<T>().InsertOneAsync(entity);
        return entity;
    }

    /// <summary>Replaces the stored entity of the same id; false when there is none.</summary>
    public async Task<bool> UpdateAsync(T entity)
        => await Db.GetMongoDbCollection<T>().ReplaceOneAsync(e => e.Id == entity.Id, entity) > 0;

    public async Task<bool> DeleteAsync(string id)
        => DbObjectId.TryParse(id, out var objectId)
           && (await Db.GetQuery<T>().Where(e => e.Id == objectId).DeleteAsync()).DeletedCount > 0;

    public Task<bool> DeleteAsync(DbObjectId id) => DeleteAsync(id.ToString());

    /// <summary>One page (from 1) of the entities the filter matches, in the order they were stored.</summary>
    protected Task<List<T>> PageAsync(int page, int pageSize, Expression<Func<T, bool>> filter)
        => Db.GetQuery<T>().Where(filter).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync();

    /// <summary>Whether a blank search, or one that any of the values contains, ignoring case.</summary>
    protected static bool Matches(string? search, params string?[] values)
        => string.IsNullOrWhiteSpace(search)
           || values.Any(v => v != null && v.Contains(search, StringComparison.OrdinalIgnoreCase));
}
