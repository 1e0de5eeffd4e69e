/*
 * Stand-in for the Restme data-access framework (not available here): its columnar provider. No
 * ClickHouse server can be had, so tables (their names and columns, read from the CREATE TABLE
 * statement) and their rows are kept in memory; rows are kept as JSON.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorroZo.Restme.Abstractions;

namespace TorroZo.Restme;

/// <summary>
/// <see cref="IColumnarProvider"/> over in-memory tables.
/// </summary>
public sealed partial class MemoryColumnarProvider : IColumnarProvider
{
    private readonly ConcurrentDictionary<string, (HashSet<string> Columns, List<string> Rows)> _tables = new();

    public Task ExecuteAsync(string statement, CancellationToken cancellationToken = default)
    {
        var create = CreateTable().Match(statement);
        if (!create.Success)
            throw new NotSupportedException($"Statement not supported: {statement}");
        var columns = create.Groups["columns"].Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(c => c.Split(' ')[0]).ToHashSet();
        _tables.TryAdd(create.Groups["table"].Value, (columns, []));
        return Task.CompletedTask;
    }

    public Task InsertAsync<T>(string table, IEnumerable<T> rows, CancellationToken cancellationToken = default)
    {
        var (columns, stored) = Table(table);
        var unknown = typeof(T).GetProperties().Select(p => p.Name).Where(n => !columns.Contains(n)).ToList();
        if (unknown.Count > 0)
            throw new InvalidOperationException($"No such column in table '{table}': {string.Join(", ", unknown)}");
        lock (stored)
            stored.AddRange(rows.Select(r => JsonSerializer.Serialize(r)));
        return Task.CompletedTask;
    }

    public Task<List<T>> QueryAsync<T>(string table, Expression<Func<T, bool>>? filter = null,
        CancellationToken cancellationToken = default)
    {
        var (_, stored) = Table(table);
        var matches = filter?.Compile() ?? (_ => true);
        lock (stored)
            return Task.FromResult(stored.Select(r => JsonSerializer.Deserialize<T>(r)!).Where(matches).ToList());
    }

    private (HashSet<string> Columns, List<string> Rows) Table(string table)
        => _tables.TryGetValue(table, out var found)
            ? found
            : throw new InvalidOperationException($"Table '{table}' does not exist.");

    [GeneratedRegex(@"^\s*CREATE TABLE IF NOT EXISTS (?<table>\w+)\s*\((?<columns>[^)]*)\)", RegexOptions.IgnoreCase)]
    private static partial Regex CreateTable();
}
