/*
 * Carries one merchant's profile, settings, currencies and languages together; only Merchant
 * starts with an instance, and the other three start unset.
 */
using System.Collections.Generic;

namespace TorroZo.Services.Platform.Core.Accounts;

public class MerchantContextDto
{
    public MerchantDto Merchant { get; set; } = new();
    public MerchantSettings Settings { get; set; } = null!;
    public List<CurrencyDto> Currencies { get; set; } = null!;
    public List<LanguageDto> Languages { get; set; } = null!;
}
