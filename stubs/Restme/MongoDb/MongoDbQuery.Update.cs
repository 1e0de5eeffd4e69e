/*
 * Stand-in for the Restme data-access framework (not available here): updates of a typed query,
 * written with the MongoDB driver's update builder. The update is rendered by the driver itself,
 * with each field's value written as its JSON text, and the rendered $set fields are then applied
 * to every stored document the query's filters match.
 */
using System.Text.Json;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;

namespace TorroZo.Restme.MongoDb;

public sealed partial class MongoDbQuery<T>
{
    /// <summary>
    /// Applies the update to every document the filters match; returns how many it changed.
    /// Only <c>$set</c> is supported.
    /// </summary>
    public Task<long> UpdateAsync(Func<UpdateDefinitionBuilder<T>, UpdateDefinition<T>> update)
    {
        var rendered = update(Builders<T>.Update)
            .Render(new RenderArgs<T>(new JsonDocumentSerializer<T>(), BsonSerializer.SerializerRegistry))
            .AsBsonDocument;
        var sets = rendered.Elements.Select(e => e.Name == "$set"
            ? e.Value.AsBsonDocument
            : throw new NotSupportedException($"Update operator '{e.Name}' is not supported.")).ToList();

        return Task.FromResult(_store.Update<T>(Matches, document =>
        {
            foreach (var field in sets.SelectMany(s => s.Elements))
            {
                var property = typeof(T).GetProperty(field.Name)!;
                property.SetValue(document, JsonSerializer.Deserialize(field.Value.AsString, property.PropertyType));
            }
        }));
    }
}

internal sealed partial class DocumentStore
{
    /// <summary>Changes every T the predicate matches in place; returns how many it changed.</summary>
    public long Update<T>(Func<T, bool> predicate, Action<T> change) where T : class
    {
        lock (_documents)
        {
            long changed = 0;
            for (var i = 0; i < _documents.Count; i++)
            {
                var (type, json) = _documents[i];
                if (!typeof(T).IsAssignableFrom(type) || JsonSerializer.Deserialize(json, type) is not T document
                    || !predicate(document))
                    continue;
                change(document);
                _documents[i] = (type, JsonSerializer.Serialize(document, type));
                changed++;
            }
            return changed;
        }
    }
}

/// <summary>Names each member of T by its property name, and writes its values as JSON text.</summary>
internal sealed class JsonDocumentSerializer<T> : SerializerBase<T>, IBsonDocumentSerializer
{
    public bool TryGetMemberSerializationInfo(string memberName, out BsonSerializationInfo serializationInfo)
    {
        var property = typeof(T).GetProperty(memberName);
        serializationInfo = property == null
            ? null!
            : new BsonSerializationInfo(memberName,
                (IBsonSerializer)Activator.CreateInstance(typeof(JsonValueSerializer<>).MakeGenericType(property.PropertyType))!,
                property.PropertyType);
        return property != null;
    }
}

/// <summary>Writes a value as a BSON string holding its JSON text.</summary>
internal sealed class JsonValueSerializer<TValue> : SerializerBase<TValue>
{
    public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, TValue value)
        => context.Writer.WriteString(JsonSerializer.Serialize(value));

    public override TValue Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        => JsonSerializer.Deserialize<TValue>(context.Reader.ReadString())!;
}
