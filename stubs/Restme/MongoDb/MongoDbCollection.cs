/*
 * Stand-in for the Restme data-access framework (not available here): typed and untyped
 * collections over the in-memory document store.
 */
using System.Linq.Expressions;

namespace TorroZo.Restme.MongoDb;

/// <summary>A typed collection.</summary>
public interface IMongoDbCollection<T> where T : class
{
    Task InsertOneAsync(T document);

    /// <summary>Replaces the first document the filter matches; returns how many matched (0 or 1).</summary>
    Task<long> ReplaceOneAsync(Expression<Func<T, bool>> filter, T replacement);
}

/// <summary>An untyped collection, queried with filters and pipelines written as dictionaries.</summary>
public interface IMongoDbCollection
{
    Task<List<Dictionary<string, object>>> AggregateAsync(List<Dictionary<string, object>> pipeline);

    Task<long> CountDocumentsAsync(Dictionary<string, object> filter);
}

internal sealed class MongoDbCollection<T>(DocumentStore store) : IMongoDbCollection<T> where T : class
{
    public Task InsertOneAsync(T document)
    {
        store.Insert(document);
        return Task.CompletedTask;
    }

    public Task<long> ReplaceOneAsync(Expression<Func<T, bool>> filter, T replacement)
        => Task.FromResult(store.Change(filter.Compile(), replacement, firstOnly: true));
}

internal sealed class MongoDbCollection(DocumentStore store) : IMongoDbCollection
{
    public Task<List<Dictionary<string, object>>> AggregateAsync(List<Dictionary<string, object>> pipeline)
        => Task.FromResult(Aggregation.Run(Documents(), pipeline));

    public Task<long> CountDocumentsAsync(Dictionary<string, object> filter)
        => Task.FromResult((long)Documents().Count(d => Aggregation.Matches(d, filter)));

    /// <summary>The stored documents as dictionaries; an entity's Id is their "_id", as MongoDB stores it.</summary>
    private List<Dictionary<string, object>> Documents()
        => store.ReadAll().Select(d =>
        {
            var document = (Dictionary<string, object>)Aggregation.ToValue(d)!;
            if (document.Remove("Id", out var id))
                document.TryAdd("_id", id);
            return document;
        }).ToList();
}
