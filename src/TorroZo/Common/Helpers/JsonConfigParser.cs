using System.Text.Json.Nodes;

namespace TorroZo.Common.Helpers;

/// <summary>
/// Reads one setting out of the settings JSON by its colon path (such as "torrozo:cache:keyPrefix"),
/// matching names without regard to case.
/// </summary>
public static class JsonConfigParser
{
    /// <summary>
    /// The value at the path converted to <typeparamref name="T"/> (text such as "true" or "5" is parsed);
    /// default when the path is missing or the value does not convert.
    /// </summary>
    public static T GetValue<T>(string json, string path)
    {
        if (Find(json, path) is not JsonValue value)
            return default!;
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            return (T)Convert.ChangeType(value.ToString(), target, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            return default!;
        }
    }

    /// <summary>The text of a value, or the JSON text of an array or object; empty when the path is missing.</summary>
    public static string GetStringValueOrEmpty(string json, string path)
        => Find(json, path) switch
        {
            null => string.Empty,
            JsonValue value => value.ToString(),
            var node => node.ToJsonString()
        };

    private static JsonNode? Find(string json, string path)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        var node = JsonNode.Parse(json);
        foreach (var name in path.Split(':'))
        {
            node = node switch
            {
                JsonObject obj => obj.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value,
                JsonArray array when int.TryParse(name, out var index) && index < array.Count => array[index],
                _ => null
            };
            if (node is null)
                return null;
        }
        return node;
    }
}
