/*
 * Stand-in for the Restme data-access framework (not available here): its columnar (ClickHouse)
 * and search provider contracts.
 */
using System.Linq.Expressions;

namespace TorroZo.Restme.Abstractions;

/// <summary>
/// A columnar store: tables are created with DDL statements, then rows are inserted and read back.
/// </summary>
public interface IColumnarProvider
{
    /// <summary>Runs a statement; the stand-in knows <c>CREATE TABLE IF NOT EXISTS</c>.</summary>
    Task ExecuteAsync(string statement, CancellationToken cancellationToken = default);

    /// <summary>Inserts rows into a table; each property of a row must be one of its columns.</summary>
    Task InsertAsync<T>(string table, IEnumerable<T> rows, CancellationToken cancellationToken = default);

    /// <summary>The rows of a table that the filter matches, in insertion order.</summary>
    Task<List<T>> QueryAsync<T>(string table, Expression<Func<T, bool>>? filter = null,
        CancellationToken cancellationToken = default);
}

/// <summary>A full-text search provider.</summary>
public interface ISearchProvider
{
}

/// <summary>One page of search hits.</summary>
public class SearchResult<T>
{
}
