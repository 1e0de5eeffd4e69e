/*
 * Stand-in for the Restme data-access framework (not available here): its MongoDB document store.
 * No MongoDB server can be had, so documents are kept in memory as JSON, one collection per name;
 * an entity type's collection is its camel-cased plural name (Order -> "orders"). Queries compile
 * their LINQ expressions and run them over the stored documents; pipelines and filters written as
 * dictionaries are evaluated by Aggregation.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// The document database of one application: typed queries and collections, and untyped
/// collections by name.
/// </summary>
public class MongoDbCentre
{
    private readonly ConcurrentDictionary<string, DocumentStore> _collections = new();

    /// <summary>The collection name of an entity type: <c>Order</c> is "orders", <c>Category</c> "categories".</summary>
    public static string CollectionName(Type type)
    {
        var name = type.Name.Split('`')[0];
        name = char.ToLowerInvariant(name[0]) + name[1..];
        return name.EndsWith('y') ? name[..^1] + "ies" : name + "s";
    }

    public MongoDbQuery<T> GetQuery<T>() where T : class => new(Store(CollectionName(typeof(T))));

    public IMongoDbCollection<T> GetCollection<T>() where T : class => GetMongoDbCollection<T>();

    public IMongoDbCollection<T> GetMongoDbCollection<T>() where T : class
        => new MongoDbCollection<T>(Store(CollectionName(typeof(T))));

    public IMongoDbCollection GetMongoDbCollection(string name) => new MongoDbCollection(Store(name));

    private DocumentStore Store(string name) => _collections.GetOrAdd(name, _ => new DocumentStore());
}

/// <summary>
/// The documents of one collection, in insertion order, each kept as its type and JSON text so that
/// no caller shares an instance with the store.
/// </summary>
internal sealed partial class DocumentStore
{
    private readonly List<(Type Type, string Json)> _documents = [];

    public List<T> Read<T>() where T : class
    {
        lock (_documents)
            return _documents.Where(d => typeof(T).IsAssignableFrom(d.Type))
                .Select(d => (T)JsonSerializer.Deserialize(d.Json, d.Type)!).ToList();
    }

    public List<object> ReadAll()
    {
        lock (_documents)
            return _documents.Select(d => JsonSerializer.Deserialize(d.Json, d.Type)!).ToList();
    }

    public void Insert(object document)
    {
        lock (_documents)
            _documents.Add((document.GetType(), JsonSerializer.Serialize(document, document.GetType())));
    }

    /// <summary>Replaces (or, with a null replacement, removes) every T the predicate matches.</summary>
    public long Change<T>(Func<T, bool> predicate, T? replacement, bool firstOnly) where T : class
    {
        lock (_documents)
        {
            long changed = 0;
            for (var i = 0; i < _documents.Count && !(firstOnly && changed > 0); i++)
            {
                var (type, json) = _documents[i];
                if (!typeof(T).IsAssignableFrom(type) || !predicate((T)JsonSerializer.Deserialize(json, type)!))
                    continue;
                changed++;
                if (replacement == null)
                    _documents.RemoveAt(i--);
                else
                    _documents[i] = (replacement.GetType(), JsonSerializer.Serialize(replacement, replacement.GetType()));
            }
            return changed;
        }
    }
}
