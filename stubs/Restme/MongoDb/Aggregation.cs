/*
 * Stand-in for the Restme data-access framework (not available here): evaluates MongoDB filters
 * and aggregation pipelines written as dictionaries over documents turned into dictionaries.
 * Stages: $match, $group, $sort, $unwind, $limit, $project. Operators: $eq, $ne, $gt, $gte, $lt,
 * $lte in filters; $sum, $first in groups; $dateToString in expressions.
 */
using System.Collections;

namespace TorroZo.Restme.MongoDb;

internal static class Aggregation
{
    /// <summary>
    /// A stored value as a document value: objects become dictionaries of their properties, lists
    /// become lists, enums their number, other structs (ids) their text; plain values stay.
    /// </summary>
    public static object? ToValue(object? value)
    {
        switch (value)
        {
            case null or string or DateTime or decimal or double or long or int or bool:
                return value;
            case Enum e:
                return Convert.ToInt32(e);
            case IDictionary map:
                return map.Keys.Cast<object>().ToDictionary(k => k.ToString()!, k => ToValue(map[k])!);
            case IEnumerable items:
                return items.Cast<object?>().Select(ToValue).ToList();
        }

        var type = value.GetType();
        if (type.IsPrimitive)
            return Convert.ToDouble(value);
        if (type.IsValueType)
            return value.ToString();

        // A property hidden with 'new' is listed after the one hiding it, so TryAdd keeps the latter.
        var document = new Dictionary<string, object>();
        foreach (var property in type.GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            document.TryAdd(property.Name, ToValue(property.GetValue(value))!);
        return document;
    }

    public static List<Dictionary<string, object>> Run(
        List<Dictionary<string, object>> documents, List<Dictionary<string, object>> pipeline)
    {
        IEnumerable<Dictionary<string, object>> rows = documents;
        foreach (var (stage, spec) in pipeline.SelectMany(s => s))
        {
            rows = stage switch
            {
                "$match" => rows.Where(d => Matches(d, (Dictionary<string, object>)spec)).ToList(),
                "$group" => Group(rows, (Dictionary<string, object>)spec),
                "$sort" => Sort(rows, (Dictionary<string, object>)spec),
                "$unwind" => Unwind(rows, ((string)spec)[1..]),
                "$limit" => rows.Take(Convert.ToInt32(spec)).ToList(),
                "$project" => rows.Select(d => Project(d, (Dictionary<string, object>)spec)).ToList(),
                _ => throw new NotSupportedException($"Unrecognized pipeline stage name: '{stage}'")
            };
        }
        return rows.ToList();
    }

    public static bool Matches(Dictionary<string, object> document, Dictionary<string, object> filter)
        => filter.All(condition =>
        {
            var actual = Field(document, condition.Key);
            if (condition.Value is not Dictionary<string, object> operators)
                return Compare(actual, condition.Value) == 0;
            return operators.All(o => o.Key switch
            {
                "$eq" => Compare(actual, o.Value) == 0,
                "$ne" => Compare(actual, o.Value) != 0,
                "$gt" => actual != null && Compare(actual, o.Value) > 0,
                "$gte" => actual != null && Compare(actual, o.Value) >= 0,
                "$lt" => actual != null && Compare(actual, o.Value) < 0,
                "$lte" => actual != null && Compare(actual, o.Value) <= 0,
                _ => throw new NotSupportedException($"unknown operator: {o.Key}")
            });
        });

    private static List<Dictionary<string, object>> Group(
        IEnumerable<Dictionary<string, object>> rows, Dictionary<string, object> spec)
    {
        var groups = new List<(object? Key, List<Dictionary<string, object>> Rows)>();
        foreach (var row in rows)
        {
            var key = Evaluate(row, spec["_id"]);
            var index = groups.FindIndex(g => Compare(g.Key, key) == 0);
            if (index < 0)
                groups.Add((key, [row]));
            else
                groups[index].Rows.Add(row);
        }

        return groups.Select(g =>
        {
            var result = new Dictionary<string, object> { ["_id"] = g.Key! };
            foreach (var (field, accumulator) in spec.Where(s => s.Key != "_id"))
            {
                var (op, argument) = ((Dictionary<string, object>)accumulator).Single();
                result[field] = op switch
                {
                    "$sum" => Sum(g.Rows.Select(r => Evaluate(r, argument))),
                    "$first" => Evaluate(g.Rows[0], argument)!,
                    _ => throw new NotSupportedException($"unknown group operator: {op}")
                };
            }
            return result;
        }).ToList();
    }

    private static List<Dictionary<string, object>> Sort(
        IEnumerable<Dictionary<string, object>> rows, Dictionary<string, object> spec)
    {
        var sorted = rows.ToList();
        // Sorting by the last key first, stably, leaves the first key in charge.
        foreach (var (field, direction) in spec.Reverse())
        {
            var descending = Convert.ToInt32(direction) < 0;
            sorted = (descending
                ? sorted.OrderByDescending(d => Field(d, field), Comparer<object?>.Create(Compare))
                : sorted.OrderBy(d => Field(d, field), Comparer<object?>.Create(Compare))).ToList();
        }
        return sorted;
    }

    /// <summary>
    /// Only the "$path" string form is read, and each element is written back under the whole path
    /// as one top-level key, so "a.b" gives a key named "a.b"; MongoDB also takes a document spec
    /// and sets the nested field. A value that is not a list drops the row here, while MongoDB
    /// unwinds a non-null, non-array value as a one-element array.
    /// </summary>
    private static List<Dictionary<string, object>> Unwind(IEnumerable<Dictionary<string, object>> rows, string path)
        => rows.SelectMany(d => Field(d, path) is List<object?> items
            ? items.Select(item => new Dictionary<string, object>(d) { [path] = item! })
            : []).ToList();

    private static Dictionary<string, object> Project(Dictionary<string, object> row, Dictionary<string, object> spec)
    {
        var result = new Dictionary<string, object>();
        if (!spec.TryGetValue("_id", out var keepId) || !IsZero(keepId))
            result["_id"] = Field(row, "_id")!;
        // A field given 0 or false is only skipped, so {total: 0} yields a document holding just
        // _id, whereas MongoDB treats such a spec as an exclusion that keeps every other field.
        foreach (var (field, expression) in spec.Where(s => s.Key != "_id" && !IsZero(s.Value)))
        {
            // As in MongoDB, a field path that is stored as null projects a null; a missing one projects nothing.
            var source = expression is int or long or bool ? field : expression is string path && path.StartsWith('$') ? path[1..] : null;
            var value = source != null ? Field(row, source) : Evaluate(row, expression);
            if (value != null || (source != null && Exists(row, source)))
                result[field] = value!;
        }
        return result;
    }

    private static bool IsZero(object value) => value is 0 or 0L or false;

    /// <summary>A "$path" reads a field, an operator dictionary is computed, anything else is itself.</summary>
    private static object? Evaluate(Dictionary<string, object> row, object? expression)
    {
        if (expression is string path && path.StartsWith('$'))
            return Field(row, path[1..]);
        if (expression is Dictionary<string, object> { Count: 1 } op && op.ContainsKey("$dateToString"))
        {
            var args = (Dictionary<string, object>)op["$dateToString"];
            return Evaluate(row, args["date"]) is DateTime date
                ? date.ToString(DotNetFormat((string)args["format"]), System.Globalization.CultureInfo.InvariantCulture)
                : null;
        }
        return expression;
    }

    /// <summary>
    /// Only these six specifiers are translated; MongoDB's other specifiers, such as %L or %j, are
    /// not.
    /// </summary>
    private static string DotNetFormat(string format) => format
        .Replace("%Y", "yyyy").Replace("%m", "MM").Replace("%d", "dd")
        .Replace("%H", "HH").Replace("%M", "mm").Replace("%S", "ss");

    private static object? Field(Dictionary<string, object> document, string path)
    {
        object? current = document;
        foreach (var part in path.Split('.'))
            current = current is Dictionary<string, object> d && d.TryGetValue(part, out var next) ? next : null;
        return current;
    }

    private static bool Exists(Dictionary<string, object> document, string path)
    {
        var cut = path.LastIndexOf('.');
        return (cut < 0 ? document : Field(document, path[..cut])) is Dictionary<string, object> parent
               && parent.ContainsKey(path[(cut + 1)..]);
    }

    /// <summary>Whole numbers add up to a long; with any fraction the sum is a decimal.</summary>
    private static object Sum(IEnumerable<object?> values)
    {
        var numbers = values.Where(v => v is int or long or decimal or double).ToList();
        var total = numbers.Sum(Convert.ToDecimal);
        // A double among the values gives a decimal here, where MongoDB's $sum returns a double.
        return numbers.All(v => v is int or long) ? (object)(long)total : total;
    }

    /// <summary>Orders null first, then numbers by value, then any other comparable values of one type.</summary>
    private static int Compare(object? left, object? right)
    {
        if (left == null || right == null)
            return (left == null ? 0 : 1) - (right == null ? 0 : 1);
        if (left is int or long or decimal or double && right is int or long or decimal or double)
            return Convert.ToDecimal(left).CompareTo(Convert.ToDecimal(right));
        if (left.GetType() == right.GetType() && left is IComparable comparable)
            return comparable.CompareTo(right);
        // Values of different non-numeric types compare by their text here, whereas MongoDB orders
        // them by a fixed BSON type order, and its query operators such as $gt do not match across
        // types.
        return string.CompareOrdinal(left.ToString(), right.ToString());
    }
}
