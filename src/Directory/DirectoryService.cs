/*
 * Serves country, currency and language reference data from three repositories. Each list method
 * fetches one page of up to 1000 entries sorted by name. Every single-item lookup calls its list
 * method and filters the result in memory, so each lookup goes to the repository again.
 * GetAllDirectoryDataAsync loads the three lists together and bundles them with a timestamp.
 */
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Global;
using TorroZo.Data.Platform.Directory;
using TorroZo.Services.Platform.External;

namespace TorroZo.Services.Platform.Directory;

public class DirectoryService(
	PlatformAppConfig platformAppConfig,
	CountryRepository countryRepository,
	CurrencyRepository currencyRepository,
	LanguageRepository languageRepository) : IOEliteService
{
	private readonly PlatformAppConfig _platformAppConfig = platformAppConfig;

	public PlatformAppConfig platformAppConfig => _platformAppConfig;

	public async Task<List<Country>> GetCountriesAsync()
	{
		// Only the first page is requested, so the lookups below can find only entries among the
		// first 1000 by name.
		var query = new CountryQuery { PageIndex = 0, PageSize = 1000, Sort = "name asc" };
		return await countryRepository.GetCountriesAsync(query);
	}

	public async Task<Country?> GetCountryAsync(string id)
	{
		var countries = await GetCountriesAsync();
		// Ids are compared as text, so id must equal the entity's Id.ToString() exactly; a null id
		// or no match yields null.
		return countries.FirstOrDefault(c => c.Id.ToString() == id);
	}

	public async Task<Country?> GetCountryByIsoCodeAsync(string isoCode)
	{
		var countries = await GetCountriesAsync();
		// Matching is exact and case-sensitive against either the two-letter or the three-letter
		// code, and the first country in name order wins.
		return countries.FirstOrDefault(c => c.TwoLetterIsoCode == isoCode || c.ThreeLetterIsoCode == isoCode);
	}

	public async Task<List<Currency>> GetCurrenciesAsync()
	{
		var query = new CurrencyQuery { PageIndex = 0, PageSize = 1000, Sort = "name asc" };
		return await currencyRepository.GetCurrenciesAsync(query);
	}

	public async Task<Currency?> GetCurrencyAsync(string id)
	{
		var currencies = await GetCurrenciesAsync();
		return currencies.FirstOrDefault(c => c.Id.ToString() == id);
	}

	public async Task<Currency?> GetCurrencyByIsoCodeAsync(string isoCode)
	{
		var currencies = await GetCurrenciesAsync();
		return currencies.FirstOrDefault(c => c.ThreeLetterCode == isoCode);
	}

	public async Task<List<Language>> GetLanguagesAsync()
	{
		var query = new LanguageQuery { PageIndex = 0, PageSize = 1000, Sort = "name asc" };
		return await languageRepository.GetLanguagesAsync(query);
	}

	public async Task<Language?> GetLanguageAsync(string id)
	{
		var languages = await GetLanguagesAsync();
		return languages.FirstOrDefault(l => l.Id.ToString() == id);
	}

	public async Task<Language?> GetLanguageByIsoCodeAsync(string isoCode)
	{
		var languages = await GetLanguagesAsync();
		// A code matches if it equals any of the three language codes exactly, so one input can
		// hit either a two-letter or a three-letter form.
		return languages.FirstOrDefault(l => l.Alpha2 == isoCode || l.Alpha3B == isoCode || l.Alpha3T == isoCode);
	}

	public async Task<DirectoryData> GetAllDirectoryDataAsync()
	{
		var countriesTask = GetCountriesAsync();
		var currenciesTask = GetCurrenciesAsync();
		var languagesTask = GetLanguagesAsync();

		// The three queries run concurrently; if any of them fails, WhenAll throws and no
		// DirectoryData is built.
		await Task.WhenAll(countriesTask, currenciesTask, languagesTask);

		return new DirectoryData
		{
			Countries = await countriesTask,
			Currencies = await currenciesTask,
			Languages = await languagesTask,
			LastUpdatedUtc = DateTime.UtcNow
		};
	}
}
