/*
 * Defines the single read call for storefront product search. It takes one ProductSearchQuery and
 * returns a ProductSearchResult asynchronously, with no index or write members.
 */
namespace TorroZo.Services.Platform.Biz.Orion.Contracts;

/// <summary>
/// Storefront-facing search over the Nexus product projection. <b>Do NOT
/// register or use the Orion SDK here</b> - search is a data-plane workload
/// routed through Flux's Rust search transport per the data-plane split.
/// </summary>
/// <remarks>
/// <para>
/// Orion exposes no tenant-scoped search namespace (only columnar Chart +
/// document <c>IDataset</c>), so the search index lives in Flux. The Rust side
/// owns the actual indexing impl; Nexus owns the projection generation, the
/// storefront contract, and the reconciliation fallback.
/// </para>
/// <para>
/// <b>Fallback behavior.</b> When the search service is unavailable the
/// storefront catalog service must fall back to
/// <c>IProductService.Search</c>, preserving `productIds` / `categoryIds`
/// parity. That fallback is implemented in the storefront catalog service -
/// this interface intentionally has no fallback logic.
/// </para>
/// </remarks>
public interface IProductSearchService
{
    /// <summary>
    /// The whole query travels as one object, so adding a filter changes ProductSearchQuery rather
    /// than this signature or its callers.
    /// </summary>
    Task<ProductSearchResult> SearchAsync(
        ProductSearchQuery query,
        CancellationToken cancellationToken = default);
}
