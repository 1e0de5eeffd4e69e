/*
 * Updates manufacturers and searches them in name order, paged by skip and limit; an update the
 * base reports as failed throws KeyNotFoundException.
 */
using TorroZo.Common.Platform.Biz.Suppliers;

namespace TorroZo.Data.Platform.Biz.Suppliers;

/// <summary>Manufacturers; a search matches the name or number, and the country code exactly (ignoring case).</summary>
public class ManufacturerRepository(PlatformDb db) : PlatformRepository<Manufacturer>(db)
{
    public new async Task<Manufacturer> UpdateAsync(Manufacturer manufacturer)
        => await base.UpdateAsync(manufacturer) ? manufacturer : throw new KeyNotFoundException("Manufacturer not found");

    /// <summary>
    /// Skip counts records, not pages: skip 20 and limit 10 give the third page of ten.
    /// </summary>
    public Task<List<Manufacturer>> SearchAsync(string? term, string? countryCode, int skip, int limit)
        => Db.GetQuery<Manufacturer>()
            .Where(m => Matches(term, m.Name, m.ManufacturerNumber)
                        && (countryCode == null || string.Equals(m.CountryCode, countryCode, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(m => m.Name).Skip(skip).Take(limit).ToListAsync();
}
