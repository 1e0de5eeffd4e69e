/*
 * Holds what a merchant submits to complete registration; TermsAccepted starts false and Timezone,
 * though nullable, starts as an empty string.
 */
using TorroZo.Common.Platform.Accounts;

namespace TorroZo.Services.Platform.Accounts;

public class CompleteMerchantRegistrationDto
{
    public MerchantType BusinessType { get; set; }
    public DbObjectId CountryId { get; set; }
    public string? PhoneNumber { get; set; }
    public DbObjectId CurrencyId { get; set; }
    public DbObjectId LanguageId { get; set; }
    public string MerchantName { get; set; } = string.Empty;
    public string? Timezone { get; set; } = string.Empty;
    public string Email { get; set; }
    public bool TermsAccepted { get; set; } = false;
}
