/*
 * Thin pass-through that returns CurrencyRepository's task for a currency query without awaiting
 * it or adding any logic.
 */
using TorroZo.Common.Platform.Directory;
using TorroZo.Data.Platform.Directory;

namespace TorroZo.Services.Platform.Directory;

public class CurrencyService : IOEliteService
{
    private readonly CurrencyRepository _currencyRepository;

    public CurrencyService(CurrencyRepository currencyRepository)
    {
        _currencyRepository = currencyRepository;
    }

    public Task<CurrencyCollection> GetCurrenciesAsync(CurrencyQuery currencyQuery)
    {
        return _currencyRepository.GetCurrenciesAsync(currencyQuery);
    }
}
