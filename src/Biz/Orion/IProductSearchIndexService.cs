/*
 * Declares the write side of the product search projection. Indexing takes a whole product,
 * removal takes a tenant id and a product id, and a rebuild covers a whole tenant.
 */
namespace TorroZo.Services.Platform.Biz.Orion;

/// <summary>
/// Index-side writes for the Orion product-search projection. Kept
/// separate from <see cref="Contracts.IProductSearchService"/> (the
/// read path) so callers that only query (the storefront) don't need
/// the Add / Remove / Rebuild surface.
/// </summary>
/// <remarks>
/// Failures here must never fail the calling mutation (product create /
/// update / delete): Orion is the search projection, not the system of
/// record. Implementations log and swallow the error - they should not
/// rethrow.
/// </remarks>
public interface IProductSearchIndexService
{
    Task IndexAsync(
        TorroZo.Biz.Products.Product product,
        CancellationToken cancellationToken = default);

    Task RemoveAsync(
        string tenantId,
        string productId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Works per tenant, while IndexAsync and RemoveAsync each touch a single product.
    /// </summary>
    Task RebuildIndexAsync(
        string tenantId,
        CancellationToken cancellationToken = default);
}
