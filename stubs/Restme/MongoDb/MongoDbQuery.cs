/*
 * Stand-in for the Restme data-access framework (not available here): the fluent query of a typed
 * collection. Filters, ordering, Skip and Take are applied in the order they were called, over the
 * stored documents.
 */
using System.Linq.Expressions;

namespace TorroZo.Restme.MongoDb;

/// <summary>The number of documents a delete removed.</summary>
public sealed record DeleteResult(long DeletedCount);

/// <summary>
/// A query over one collection; each call narrows or orders it and returns the same query.
/// </summary>
public sealed partial class MongoDbQuery<T> where T : class
{
    private readonly DocumentStore _store;
    private readonly List<Func<T, bool>> _filters = [];
    private Func<IEnumerable<T>, IEnumerable<T>> _shape = documents => documents;

    internal MongoDbQuery(DocumentStore store)
    {
        _store = store;
    }

    public MongoDbQuery<T> Where(Expression<Func<T, bool>> predicate)
    {
        _filters.Add(predicate.Compile());
        return this;
    }

    public MongoDbQuery<T> Query(Expression<Func<T, bool>> predicate) => Where(predicate);

    public MongoDbQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> key) => Then(d => d.OrderBy(key.Compile()));

    public MongoDbQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> key)
        => Then(d => d.OrderByDescending(key.Compile()));

    public MongoDbQuery<T> Skip(int count) => Then(d => d.Skip(count));

    public MongoDbQuery<T> Take(int count) => Then(d => d.Take(count));

    public Task<List<T>> ToListAsync() => Task.FromResult(Run().ToList());

    public Task<T?> FetchAsync() => Task.FromResult(Run().FirstOrDefault());

    public Task<long> CountAsync() => Task.FromResult((long)Run().Count());

    /// <summary>Deletes every document the filters match.</summary>
    public Task<DeleteResult> DeleteAsync()
        => Task.FromResult(new DeleteResult(_store.Change<T>(Matches, null, firstOnly: false)));

    private MongoDbQuery<T> Then(Func<IEnumerable<T>, IEnumerable<T>> step)
    {
        var previous = _shape;
        _shape = documents => step(previous(documents));
        return this;
    }

    private bool Matches(T document) => _filters.All(f => f(document));

    private IEnumerable<T> Run() => _shape(_store.Read<T>().Where(Matches));
}
