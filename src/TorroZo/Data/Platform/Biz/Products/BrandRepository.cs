/*
 * Reads and updates brands stored as tags carrying brand data. Each read skips soft-deleted
 * brands, so a deleted brand behaves as missing whether it is sought by id or by name, listed in
 * name order, or listed for a manufacturer.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Common.Platform.Directory;

namespace TorroZo.Data.Platform.Biz.Products;

/// <summary>Brands, kept as tags; a soft-deleted brand is no longer found. Names match ignoring case.</summary>
public class BrandRepository(PlatformDb db) : PlatformRepository<Tag<BrandData>>(db)
{
    public async Task<IEnumerable<Tag<BrandData>>> GetBrandsAsync()
        => await Db.GetQuery<Tag<BrandData>>().Where(b => b.Status != EntityStatus.Deleted).OrderBy(b => b.Name).ToListAsync();

    public async Task<Tag<BrandData>?> GetBrandAsync(string id)
        => await GetByIdAsync(id) is { Status: not EntityStatus.Deleted } brand ? brand : null;

    public Task<Tag<BrandData>?> GetBrandByNameAsync(string name)
        => Db.GetQuery<Tag<BrandData>>()
            .Where(b => b.Status != EntityStatus.Deleted && string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase))
            .FetchAsync();

    /// <summary>
    /// Hides the base update: its false result becomes a KeyNotFoundException, so callers get the
    /// brand back or an exception, never null.
    /// </summary>
    public new async Task<Tag<BrandData>> UpdateAsync(Tag<BrandData> brand)
        => await base.UpdateAsync(brand) ? brand : throw new KeyNotFoundException("Brand not found");

    /// <summary>
    /// The manufacturer id is compared as text, so the argument must equal the id's ToString form;
    /// brands with no brand data never match.
    /// </summary>
    public Task<List<Tag<BrandData>>> GetBrandsByManufacturerAsync(string manufacturerId)
        => Db.GetQuery<Tag<BrandData>>()
            .Where(b => b.Status != EntityStatus.Deleted && b.TagData != null && b.TagData.ManufacturerId.ToString() == manufacturerId)
            .ToListAsync();
}
