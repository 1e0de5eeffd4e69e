/*
 * Serves country, currency and language lists by loading the whole collection and handing it to
 * DirectoryPage, which sorts it by name and cuts out the requested page in memory. Only countries
 * also offer a lookup by id.
 */
using TorroZo.Common.Platform.Directory;

namespace TorroZo.Data.Platform.Directory;

/// <summary>Countries.</summary>
public class CountryRepository(PlatformDb db) : PlatformRepository<Country>(db)
{
    public async Task<CountryCollection> GetCountriesAsync(CountryQuery query)
        => [.. DirectoryPage.Of(await Db.GetQuery<Country>().ToListAsync(), c => c.Name, query)];

    public Task<Country?> GetCountryByIdAsync(DbObjectId id) => Db.GetQuery<Country>().Where(c => c.Id == id).FetchAsync();
}

/// <summary>Currencies.</summary>
public class CurrencyRepository(PlatformDb db) : PlatformRepository<Currency>(db)
{
    public async Task<CurrencyCollection> GetCurrenciesAsync(CurrencyQuery query)
        => [.. DirectoryPage.Of(await Db.GetQuery<Currency>().ToListAsync(), c => c.Name, query)];
}

/// <summary>Languages.</summary>
public class LanguageRepository(PlatformDb db) : PlatformRepository<Language>(db)
{
    public async Task<LanguageCollection> GetLanguagesAsync(LanguageQuery query)
        => [.. DirectoryPage.Of(await Db.GetQuery<Language>().ToListAsync(), l => l.Name, query)];
}

internal static class DirectoryPage
{
    /// <summary>The query's page of the items sorted by name, descending when the sort says "desc".</summary>
    public static IEnumerable<T> Of<T>(List<T> items, Func<T, string> name, DirectoryQuery query)
    {
        // Any sort string ending in desc, in any case, sorts descending; every other value sorts
        // ascending, still by name. Names compare without regard to case.
        var sorted = query.Sort.EndsWith("desc", StringComparison.OrdinalIgnoreCase)
            ? items.OrderByDescending(name, StringComparer.OrdinalIgnoreCase)
            : items.OrderBy(name, StringComparer.OrdinalIgnoreCase);
        // PageIndex counts from 0 and a negative index reads as 0; with PageSize 20 and PageIndex
        // 2, items 40 to 59 come back. A PageSize of 0 or less gives an empty page.
        return sorted.Skip(Math.Max(query.PageIndex, 0) * query.PageSize).Take(query.PageSize);
    }
}
