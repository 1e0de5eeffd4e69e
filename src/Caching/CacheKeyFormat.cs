/*
 * Builds cache keys as a prefix followed by identifier segments joined with ':'. Each segment has
 * a backslash put before any ':' or '\', so a key splits back into exactly the segments it came
 * from. Tenant-scoped keys place the tenant value first, while the global form takes a single
 * identifier. A separate list-level escape also covers ',', which lets an ordered list be packed
 * into one token; that token is escaped again as an ordinary segment when it goes into a key.
 * Split, SplitListToken and the Unescape methods reverse these steps and throw FormatException on
 * a dangling escape.
 */
using System.Text;

namespace TorroZo.Services.Platform.Caching;

/// <summary>
/// The durable cache-key composition and the mechanical grammar it is held to.
///
/// A key is <c>"{prefix}" + id0 + ':' + id1 …</c>, with every identifier segment backslash-escaped so
/// that <c>:</c> and <c>\</c> can only separate.
///
/// The escape makes the composition <em>injective</em>: a key whose segment could contain a separator
/// is not, because two distinct identifier lists could then compose to one key and share one cached
/// value.
/// </summary>
public static class CacheKeyFormat
{
    /// <summary>The field separator; escaped within a segment.</summary>
    public const char Separator = ':';

    /// <summary>The escape introducer.</summary>
    public const char EscapeCharacter = '\\';

    /// <summary>The separator between elements of an escaped <em>list</em> token; escaped within a list item.</summary>
    public const char ListSeparator = ',';

    /// <summary>
    /// Composes a tenant-scoped key; the tenant value and every identifier are escaped.
    /// </summary>
    public static string Compose(string prefix, CacheTenantSegment tenant, params string[] identifiers)
    {
        // The tenant becomes segment 0. For example, Compose("user:", tenant "t1", "a:b") gives
        // "user:t1:a\:b", and Split("user:", that) gives ["t1", "a:b"].
        return Compose(prefix, Prepend(tenant.Value, identifiers));
    }

    /// <summary>
    /// Composes a key whose identifier is not tenant-derived, and that is therefore <em>visible to every
    /// tenant</em> that holds the identifier. Callers must justify this at the call site.
    /// </summary>
    public static string ComposeGlobal(string prefix, string identifier)
    {
        // No tenant segment is added, so two callers with the same prefix and identifier get the
        // same key.
        return Compose(prefix, new string [] { identifier });
    }

    /// <summary>
    /// Escapes one identifier segment so that its content can neither forge nor survive a separator.
    /// </summary>
    public static string Escape(string segment)
    {
        return EscapeCore(segment, listLevel: false);
    }

    /// <summary>Reverses <see cref="Escape"/>.</summary>
    public static string Unescape(string escaped)
    {
        return UnescapeCore(escaped, listLevel: false);
    }

    /// <summary>
    /// Escapes one item of a composite list <em>before</em> it is joined with
    /// <see cref="ComposeListToken"/>. The escape fixes <c>,</c> on top of the key escape's <c>:</c> and
    /// <c>\</c>, because a list groups its items with <c>,</c> and an item that could carry one would
    /// merge with its neighbour.
    /// </summary>
    public static string EscapeListItem(string segment)
    {
        return EscapeCore(segment, listLevel: true);
    }

    /// <summary>Reverses <see cref="EscapeListItem"/>.</summary>
    public static string UnescapeListItem(string escaped)
    {
        return UnescapeCore(escaped, listLevel: true);
    }

    /// <summary>
    /// Composes a list token from the <em>ordered</em> items of a composite dependency, each escaped and
    /// joined with <c>,</c>.
    ///
    /// <para>
    /// The join is injective where a naive one is not: each item is escaped so a <c>,</c> inside one cannot
    /// forge the next, and the order is carried exactly — <c>["a","b"]</c> and <c>["b","a"]</c> compose
    /// differently.
    /// </para>
    /// </summary>
    public static string ComposeListToken(System.Collections.Generic.IEnumerable<string> items)
    {
        System.ArgumentNullException.ThrowIfNull(items);

        StringBuilder builder = new StringBuilder();
        bool first = true;
        foreach (string item in items)
        {
            // Items are checked as the loop reaches them, so a bad item further on throws after
            // earlier items have already been escaped. No token is returned in that case.
            if (item is null)
            {
                throw new System.ArgumentNullException(
                    nameof(items),
                    "A list item is null. Items must be non-null; the empty item is also rejected because it would " +
                    "compose to the same token as an empty list.");
            }

            // The item [""] would compose to "", the same token as the empty list.
            if (item.Length == 0)
            {
                throw new System.ArgumentException(
                    "A list item is the empty string. An empty item would be indistinguishable from an empty list, " +
                    "so the token would not be injective.",
                    nameof(items));
            }

            // The comma goes only between items. For example, ["a,b","c"] gives "a\,b,c" and
            // ["a","b,c"] gives "a,b\,c", which stay distinct.
            if (!first)
            {
                builder.Append(ListSeparator);
            }

            builder.Append(EscapeListItem(item));
            first = false;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Splits a <see cref="ComposeListToken"/> back into its ordered items, unescaping each.
    /// </summary>
    /// <remarks>
    /// Splitting must understand escaping, because a naive <c>Split(',')</c> would treat an escaped comma as
    /// a boundary and break the round-trip the composition relies on. An empty token is the empty list.
    /// </remarks>
    public static System.Collections.Generic.IReadOnlyList<string> SplitListToken(string token)
    {
        System.ArgumentNullException.ThrowIfNull(token);

        // An empty token returns the empty list rather than [""]. This is consistent because
        // ComposeListToken never emits an empty item.
        if (token.Length == 0)
        {
            return [];
        }

        // SplitRaw keeps escape pairs whole, so the unescape step still sees them: "a\,b,c" splits
        // to "a\,b" and "c", which unescape to "a,b" and "c".
        System.Collections.Generic.List<string> raw = SplitRaw(token, ListSeparator);
        System.Collections.Generic.List<string> items = new System.Collections.Generic.List<string>(raw.Count);
        foreach (string part in raw)
        {
            items.Add(UnescapeListItem(part));
        }

        return items;
    }

    private static string EscapeCore(string segment, bool listLevel)
    {
        System.ArgumentNullException.ThrowIfNull(segment);

        // Fast path: a segment with nothing to escape is returned unchanged, with no allocation.
        bool needsEscape = segment.IndexOf(Separator) >= 0
                           || segment.IndexOf(EscapeCharacter) >= 0
                           || (listLevel && segment.IndexOf(ListSeparator) >= 0);

        if (!needsEscape)
        {
            return segment;
        }

        StringBuilder builder = new StringBuilder(segment.Length + 4);
        foreach (char c in segment)
        {
            // A backslash is put before each special character. For example, a\b:c becomes
            // a\\b\:c; at list level, a comma gets a backslash too.
            if (c == Separator || c == EscapeCharacter || (listLevel && c == ListSeparator))
            {
                builder.Append(EscapeCharacter);
            }

            builder.Append(c);
        }

        return builder.ToString();
    }

    private static string UnescapeCore(string escaped, bool listLevel)
    {
        System.ArgumentNullException.ThrowIfNull(escaped);

        StringBuilder builder = new StringBuilder(escaped.Length);
        for (int i = 0; i < escaped.Length; i++)
        {
            char c = escaped[i];
            // An escape followed by any character decodes to that character, so "\x" gives "x"
            // even though Escape never writes such a pair.
            if (c == EscapeCharacter)
            {
                if (i + 1 >= escaped.Length)
                {
                    throw new System.FormatException("An escaped segment cannot end with a lone escape character.");
                }

                builder.Append(escaped[++i]);
                continue;
            }

            // At key level a comma passes through unchanged; only list level treats an unescaped
            // comma as an error.
            if (c == Separator || (listLevel && c == ListSeparator))
            {
                // An unescaped separator can only have arisen from a caller that did not escape — which is
                // the forging this format exists to prevent. Refuse rather than guess its intent.
                throw new System.FormatException("An escaped segment must not contain an unescaped separator.");
            }

            builder.Append(c);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Unlike Split, this keeps each escape character together with the character it escapes and
    /// leaves the unescaping to the caller. Only one kind of separator is cut here.
    /// </summary>
    private static System.Collections.Generic.List<string> SplitRaw(string value, char separator)
    {
        System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
        StringBuilder current = new StringBuilder();

        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c == EscapeCharacter)
            {
                if (i + 1 >= value.Length)
                {
                    throw new System.FormatException("The value ends with a lone escape character.");
                }

                current.Append(c).Append(value[++i]);
                continue;
            }

            if (c == separator)
            {
                parts.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        parts.Add(current.ToString());
        return parts;
    }

    /// <summary>
    /// Splits a prefixed key back into its <em>unescaped</em> identifier segments, in order.
    /// </summary>
    /// <remarks>
    /// It lives here because the escaping rules live here, so callers need not keep a private copy of
    /// them.
    /// </remarks>
    public static System.Collections.Generic.IReadOnlyList<string> Split(string prefix, string key)
    {
        System.ArgumentNullException.ThrowIfNull(prefix);
        System.ArgumentNullException.ThrowIfNull(key);

        // The prefix match is ordinal and case-sensitive, mirroring how Compose writes the prefix
        // verbatim.
        if (!key.StartsWith(prefix, System.StringComparison.Ordinal))
        {
            throw new System.FormatException(
                $"The key does not start with the expected prefix '{prefix}'.");
        }

        List<string> segments = new List<string>();
        StringBuilder current = new StringBuilder();

        // Unescapes one level while splitting. A list token stored as a segment therefore comes
        // back still list-escaped: segment a\\,b,c yields a\,b,c, ready for SplitListToken.
        for (int i = prefix.Length; i < key.Length; i++)
        {
            char c = key[i];
            if (c == EscapeCharacter)
            {
                if (i + 1 >= key.Length)
                {
                    throw new System.FormatException("The key ends with a lone escape character.");
                }

                current.Append(key[++i]);
                continue;
            }

            if (c == Separator)
            {
                segments.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        // The last segment is always added. A key equal to the prefix yields one empty segment,
        // and prefix "p:" with key "p:x:" yields ["x", ""].
        segments.Add(current.ToString());
        return segments;
    }

    // Each segment is escaped before composition — including what the caller supplied as
    // identifiers — because <c>CacheKeyFormat</c> is the one place the grammar is held, and a caller
    // that escaped its own values would be re-deriving (and could get subtly wrong) a rule this type
    // owns.
    private static string Compose(string prefix, string[] segments)
    {
        // The prefix is appended verbatim and unescaped, and no separator follows it, so any
        // delimiter after the prefix must be part of the prefix itself.
        StringBuilder builder = new StringBuilder(prefix);

        for (int i = 0; i < segments.Length; i++)
        {
            string segment = segments[i];
            // Null is rejected but empty is allowed. Segments ["", "a"] give ":a" after the
            // prefix, which stays distinct from ["a"].
            if (segment is null)
            {
                throw new System.ArgumentNullException(
                    nameof(segments),
                    $"Cache key '{prefix}' segment {i} is null. Identifier segments must be " +
                    "non-null; use the empty string if the absence is meaningful, so the key stays " +
                    "distinguishable from a different scope's key.");
            }

            if (i > 0)
            {
                builder.Append(Separator);
            }

            builder.Append(Escape(segment));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Builds a new array, so the caller's params array is never modified.
    /// </summary>
    private static string[] Prepend(string first, string[] rest)
    {
        string[] combined = new string[rest.Length + 1];
        combined[0] = first;
        rest.CopyTo(combined, 1);
        return combined;
    }
}
