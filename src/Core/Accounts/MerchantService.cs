/*
 * Assembles a merchant's account data and display preferences for callers by wrapping three
 * repositories. The simple methods pass straight through to the merchant repository.
 * GetMerchantContextAsync loads the merchant and then calls the settings, currency and language
 * builders in turn, and each of those builders loads the merchant again on its own. Missing
 * preferences get fixed fallbacks such as "en", "USD" and "MM/DD/YYYY". Currency and language
 * lists come from the full catalogues, and the merchant is used only to mark which entry is its
 * default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Directory;
using TorroZo.Data.Platform.Accounts;
using TorroZo.Data.Platform.Directory;

namespace TorroZo.Services.Platform.Core.Accounts;

public class MerchantService : IOEliteService
{
    private readonly MerchantRepository merchantRepository;
    private readonly CurrencyRepository currencyRepository;
    private readonly LanguageRepository languageRepository;

    public MerchantService(
        MerchantRepository merchantRepository,
        CurrencyRepository currencyRepository,
        LanguageRepository languageRepository)
    {
        this.merchantRepository = merchantRepository;
        this.currencyRepository = currencyRepository;
        this.languageRepository = languageRepository;
    }

    /// <summary>
    /// Returns null instead of throwing when no merchant matches. The context, settings, currency
    /// and language methods all fetch the merchant through this call.
    /// </summary>
    public Task<Merchant?> GetMerchantAsync(DbObjectId merchantId)
    {
        return this.merchantRepository.GetMerchantAccountAsync(merchantId);
    }

    public Task<Merchant?> CreateMerchantAsync(Merchant merchant)
    {
        return this.merchantRepository.CreateMerchantAsync(merchant);
    }

    public Task<List<Merchant>> GetAllActiveMerchantsAsync()
    {
        return this.merchantRepository.GetAllActiveMerchantsAsync();
    }

    public async Task<MerchantCollection> GetMerchantsAsync(MerchantQuery query)
    {
        return await this.merchantRepository.SearchMerchantsAsync(query);
    }

    /// <summary>
    /// Unlike GetMerchantSettingsAsync, a missing merchant is an error here.
    /// InvalidOperationException is thrown before any of the other lookups run.
    /// </summary>
    public async Task<TorroZo.Services.Platform.Core.Accounts.MerchantContextDto> GetMerchantContextAsync(DbObjectId merchantId)
    {
        var merchant = await this.GetMerchantAsync(merchantId);
        if (merchant == null)
        {
            throw new InvalidOperationException("Merchant not found");
        }

        // These three lookups run one after another, and each reloads the merchant by id, so one
        // call reads the same merchant four times.
        var settings = await this.GetMerchantSettingsAsync(merchantId);
        var currencies = await this.GetMerchantCurrenciesAsync(merchantId);
        var languages = await this.GetMerchantLanguagesAsync(merchantId);

        // Nullable merchant fields are flattened for the DTO. Absent text becomes an empty string,
        // except Address2, which stays null. CompanyName falls back to Name, UpdatedDate falls
        // back to the creation time, and TenantId falls back to the merchant's own Id. Dates use
        // the round-trip "O" format. The preference fallbacks repeat those in
        // GetMerchantSettingsAsync, so a change in one place needs the same change in the other.
        return new TorroZo.Services.Platform.Core.Accounts.MerchantContextDto
        {
            Merchant = new MerchantDto
            {
                Id = merchant.Id.ToString(),
                Name = merchant.Name,
                CompanyName = merchant.CompanyName ?? merchant.Name,
                Email = merchant.Email ?? string.Empty,
                Phone = merchant.Phone ?? string.Empty,
                Status = merchant.Status.ToString(),
                
                // Preferences
                DefaultLanguage = merchant.DefaultLanguage?.Alpha2 ?? "en",
                DefaultCurrency = merchant.DefaultCurrency?.ThreeLetterCode ?? "USD",
                DefaultTimeZone = merchant.DefaultTimezone ?? "America/New_York",
                DefaultDatetimeFormat = merchant.DefaultDatetimeFormat ?? "MM/DD/YYYY",
                DefaultNumberFormat = merchant.DefaultNumberFormat ?? "1,234.56",
                
                // Business
                BusinessType = merchant.BusinessType?.ToString() ?? "B2C",
                Industry = merchant.Industry ?? "General",
                
                // Address
                Address = new AddressDto
                {
                    Address1 = merchant.Address?.AddressLine1 ?? string.Empty,
                    Address2 = merchant.Address?.AddressLine2,
                    City = merchant.Address?.TownCity ?? string.Empty,
                    State = merchant.Address?.StateProvince ?? string.Empty,
                    Country = merchant.Address?.Country ?? string.Empty,
                    ZipCode = merchant.Address?.ZipPostcode ?? string.Empty
                },
                
                // Subscription
                SubscriptionPlan = merchant.SubscriptionPlan,
                SubscriptionStatus = merchant.SubscriptionStatus,
                SubscriptionExpiryDate = merchant.SubscriptionExpiryDate?.ToString("O"),
                
                // Features
                Features = merchant.Features,
                WebsiteLimit = merchant.WebsiteLimit,
                ActiveWebsites = merchant.ActiveWebsites,
                
                // Audit
                CreatedDate = merchant.CreatedOnUtc.ToString("O"),
                UpdatedDate = merchant.UpdatedOnUtc?.ToString("O") ?? merchant.CreatedOnUtc.ToString("O"),
                OwnerId = merchant.OwnerId?.ToString() ?? string.Empty,
                TenantId = merchant.TenantId?.ToString() ?? merchant.Id.ToString()
            },
            Settings = settings,
            Currencies = currencies,
            Languages = languages
        };
    }

    /// <summary>
    /// Falls back to GetDefaultSettings when the merchant is missing. Only the first five
    /// preferences are read from the merchant, and DateFormat copies DefaultDatetimeFormat. The
    /// remaining fields are constants equal to those in GetDefaultSettings, so a merchant with no
    /// preferences set yields the same values as a missing merchant.
    /// </summary>
    public async Task<MerchantSettings> GetMerchantSettingsAsync(DbObjectId merchantId)
    {
        var merchant = await this.GetMerchantAsync(merchantId);
        if (merchant == null)
        {
            return GetDefaultSettings();
        }

        return new MerchantSettings
        {
            DefaultLanguage = merchant.DefaultLanguage?.Alpha2 ?? "en",
            DefaultCurrency = merchant.DefaultCurrency?.ThreeLetterCode ?? "USD",
            DefaultTimeZone = merchant.DefaultTimezone ?? "America/New_York",
            DefaultDatetimeFormat = merchant.DefaultDatetimeFormat ?? "MM/DD/YYYY",
            DefaultNumberFormat = merchant.DefaultNumberFormat ?? "1,234.56",
            DateFormat = merchant.DefaultDatetimeFormat ?? "MM/DD/YYYY",
            TimeFormat = "12h",
            WeekStartDay = "sunday",
            FiscalYearStart = "01/01",
            DefaultTaxRate = 0.0m,
            EmailNotifications = true,
            SmsNotifications = false,
            SystemAlerts = true,
            TwoFactorAuth = false,
            IpWhitelist = Array.Empty<string>(),
            SessionTimeout = 30
        };
    }

    public async Task<List<CurrencyDto>> GetMerchantCurrenciesAsync(DbObjectId merchantId)
    {
        // Requests page 0 with up to 1000 currencies, sorted by name, so any currencies beyond
        // that page are left out. The query sets no merchant or status filter, and inactive
        // currencies come back with IsActive false.
        var query = new CurrencyQuery
        {
            PageIndex = 0,
            PageSize = 1000,
            Sort = "name asc"
        };

        var currencies = await this.currencyRepository.GetCurrenciesAsync(query);
        var merchant = await this.GetMerchantAsync(merchantId);
        // Null when the merchant or its default currency is missing. IsDefault then compares each
        // currency Id against null.
        var defaultCurrencyId = merchant?.DefaultCurrency?.Id;

        // Symbol position, decimal places and both separators are fixed values applied to every
        // currency rather than read from its record.
        return currencies.Select(c => new CurrencyDto
        {
            Code = c.ThreeLetterCode,
            Name = c.Name,
            Symbol = c.Display,
            SymbolPosition = "before",
            DecimalPlaces = 2,
            DecimalSeparator = ".",
            ThousandSeparator = ",",
            RateToOeSterling = c.RateToOeSterling,
            IsActive = c.Status == EntityStatus.Active,
            IsDefault = c.Id == defaultCurrencyId,
            UpdatedDate = c.UpdatedOnUtc
        }).ToList();
    }

    public async Task<List<LanguageDto>> GetMerchantLanguagesAsync(DbObjectId merchantId)
    {
        // Uses the same paging as the currency query: page 0 with up to 1000 languages, sorted by
        // name.
        var query = new LanguageQuery
        {
            PageIndex = 0,
            PageSize = 1000,
            Sort = "name asc"
        };

        var languages = await this.languageRepository.GetLanguagesAsync(query);
        var merchant = await this.GetMerchantAsync(merchantId);
        // As with currencies, this is null when the merchant or its default language is missing.
        var defaultLanguageId = merchant?.DefaultLanguage?.Id;

        // NativeName repeats the Name value.
        return languages.Select(l => new LanguageDto
        {
            Code = l.Alpha2,
            Name = l.Name,
            NativeName = l.Name,
            IsActive = l.Status == EntityStatus.Active,
            IsDefault = l.Id == defaultLanguageId
        }).ToList();
    }

    /// <summary>
    /// Used only when the merchant is not found. These values match the fallbacks in
    /// GetMerchantSettingsAsync and GetMerchantContextAsync and need to stay in step with them.
    /// </summary>
    private static MerchantSettings GetDefaultSettings()
    {
        return new MerchantSettings
        {
            DefaultLanguage = "en",
            DefaultCurrency = "USD",
            DefaultTimeZone = "America/New_York",
            DefaultDatetimeFormat = "MM/DD/YYYY",
            DefaultNumberFormat = "1,234.56",
            DateFormat = "MM/DD/YYYY",
            TimeFormat = "12h",
            WeekStartDay = "sunday",
            FiscalYearStart = "01/01",
            DefaultTaxRate = 0.0m,
            EmailNotifications = true,
            SmsNotifications = false,
            SystemAlerts = true,
            TwoFactorAuth = false,
            IpWhitelist = Array.Empty<string>(),
            SessionTimeout = 30
        };
    }
}
