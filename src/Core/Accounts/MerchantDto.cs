namespace TorroZo.Services.Platform.Core.Accounts;

/// <summary>A merchant as the merchant context shows it: ids and dates as text, each unset preference as its default.</summary>
public class MerchantDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string DefaultLanguage { get; set; } = string.Empty;
    public string DefaultCurrency { get; set; } = string.Empty;
    public string DefaultTimeZone { get; set; } = string.Empty;
    public string DefaultDatetimeFormat { get; set; } = string.Empty;
    public string DefaultNumberFormat { get; set; } = string.Empty;
    public string BusinessType { get; set; } = string.Empty;
    public string Industry { get; set; } = string.Empty;
    public AddressDto Address { get; set; } = new();
    public string? SubscriptionPlan { get; set; }
    public string? SubscriptionStatus { get; set; }
    public string? SubscriptionExpiryDate { get; set; }
    public List<string>? Features { get; set; }
    public int WebsiteLimit { get; set; }
    public int ActiveWebsites { get; set; }
    public string CreatedDate { get; set; } = string.Empty;
    public string UpdatedDate { get; set; } = string.Empty;
    public string OwnerId { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
}

/// <summary>A merchant's address in the merchant context.</summary>
public class AddressDto
{
    public string Address1 { get; set; } = string.Empty;
    public string? Address2 { get; set; }
    public string City { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string ZipCode { get; set; } = string.Empty;
}
