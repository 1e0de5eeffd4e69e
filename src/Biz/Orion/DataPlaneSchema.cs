/*
 * Builds ClickHouse DDL for the analytics events table. BuildAnalyticsTableDdl passes the table
 * name through SafeIdentifier and interpolates only the returned value. EscapeString prepares
 * values for single-quoted literals. Rejected identifiers throw a TorroZoException with status
 * 400.
 */
namespace TorroZo.Services.Platform.Biz.Orion;

/// <summary>
/// ClickHouse schema rules for the Orion analytics table. Identifiers are validated
/// alphanumeric/underscore only; DDL literals go through <see cref="EscapeString"/>.
/// </summary>
public static class DataPlaneSchema
{
    /// <summary>Validates a ClickHouse identifier (table/column) against SQL injection.</summary>
    public static string SafeIdentifier(string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            throw new TorroZoException("A ClickHouse identifier is required.", "INVALID_REQUEST", null, 400);
        }

        // Any character that char.IsLetterOrDigit rejects, other than underscore, refuses the
        // whole identifier.
        foreach (var ch in identifier)
        {
            if (!char.IsLetterOrDigit(ch) && ch != '_')
            {
                throw new TorroZoException($"Invalid ClickHouse identifier '{identifier}'.", "INVALID_REQUEST", null, 400);
            }
        }

        // A leading digit is refused, so "1events" fails while "_events" passes.
        if (char.IsDigit(identifier[0]))
        {
            throw new TorroZoException($"Invalid ClickHouse identifier '{identifier}'.", "INVALID_REQUEST", null, 400);
        }

        return identifier;
    }

    /// <summary>Escapes a value for use inside a single-quoted ClickHouse string literal.</summary>
    public static string EscapeString(string value)
    {
        // Backslashes are doubled first so the backslashes added before quotes are not doubled
        // again: a'b\c becomes a\'b\\c. Null becomes empty.
        return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
    }

    /// <summary>
    /// DDL for the analytics events table: a ReplacingMergeTree versioned by
    /// IngestedAtUtc, ordered by tenant and event, with a TTL on OccurredAtUtc when
    /// <paramref name="retentionDays"/> is positive.
    /// </summary>
    public static string BuildAnalyticsTableDdl(string table, int retentionDays)
    {
        var safeTable = SafeIdentifier(table);
        // Zero or negative retention omits the TTL; 90 adds "TTL OccurredAtUtc + INTERVAL 90 DAY"
        // on its own line.
        var ttlClause = retentionDays > 0
            ? $"\nTTL OccurredAtUtc + INTERVAL {retentionDays} DAY"
            : string.Empty;

        // During merges, ReplacingMergeTree keeps one row per (TenantId, EventId), the one with
        // the latest IngestedAtUtc, so a re-ingested event eventually replaces the earlier copy.
        return $@"CREATE TABLE IF NOT EXISTS {safeTable}
(
    EventId String,
    EventType String,
    SchemaVersion String,
    TenantId String,
    OccurredAtUtc DateTime,
    EmittedAtUtc DateTime,
    CorrelationId String,
    PayloadJson String,
    IngestedAtUtc DateTime
)
ENGINE = ReplacingMergeTree(IngestedAtUtc)
ORDER BY (TenantId, EventId){ttlClause}";
    }
}
