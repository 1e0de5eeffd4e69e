/*
 * Thin read-only pass-through to CountryRepository for filtered country lists and single-country
 * lookup by id; each method hands back the repository's task without awaiting it.
 */
using TorroZo.Common.Platform.Directory;
using TorroZo.Data.Platform.Directory;

namespace TorroZo.Services.Platform.Directory;

public class CountryService : IOEliteService
{
    private readonly CountryRepository _countryRepository;
    public CountryService(CountryRepository countryRepository)
    {
        _countryRepository = countryRepository;
    }

    public Task<CountryCollection> GetCountriesAsync(CountryQuery countryQuery)
    {
        return _countryRepository.GetCountriesAsync(countryQuery);
    }

    public Task<Country?> GetCountryByIdAsync(DbObjectId countryId)
    {
        return _countryRepository.GetCountryByIdAsync(countryId);
    }
}
