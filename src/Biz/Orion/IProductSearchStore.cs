/*
 * Declares the storage behind product search: schema setup, upserting a ProductSearchDocument,
 * deleting by tenant and product id, and one filtered, paged query.
 */
using TorroZo.Restme.Abstractions;

namespace TorroZo.Services.Platform.Biz.Orion;

public interface IProductSearchStore
{
    Task EnsureSchemaAsync(CancellationToken cancellationToken = default);

    Task UpsertAsync(ProductSearchDocument document, CancellationToken cancellationToken = default);

    Task DeleteAsync(string tenantId, string productId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The term and both id lists may be null, and pageIndex with pageSize selects the page.
    /// </summary>
    Task<SearchResult<ProductSearchDocument>> QueryAsync(
        string tenantId,
        string? term,
        IReadOnlyList<string>? categoryIds,
        IReadOnlyList<string>? productIds,
        bool publishedOnly,
        int pageIndex,
        int pageSize,
        CancellationToken cancellationToken = default);
}
