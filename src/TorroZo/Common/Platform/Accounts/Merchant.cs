using TorroZo.Common.Platform.Directory;

namespace TorroZo.Common.Platform.Accounts;

/// <summary>A merchant account, with the patterns its document numbers follow.</summary>
public class Merchant : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Null until patterns are set; each document type without one uses the built-in default.</summary>
    public NumberGenerationPatterns? NumberGenerationPatterns { get; set; }

    /// <summary>The subscription tier the account is on.</summary>
    public MerchantTier Tier { get; set; }

    public string? CompanyName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public MerchantType? BusinessType { get; set; }
    public string? Industry { get; set; }
    public Address? Address { get; set; }

    /// <summary>The merchant's preferences; each unset one reads as the platform default.</summary>
    public Language? DefaultLanguage { get; set; }
    public Currency? DefaultCurrency { get; set; }
    public string? DefaultTimezone { get; set; }
    public string? DefaultDatetimeFormat { get; set; }
    public string? DefaultNumberFormat { get; set; }

    public string? SubscriptionPlan { get; set; }
    public string? SubscriptionStatus { get; set; }
    public DateTime? SubscriptionExpiryDate { get; set; }
    public List<string>? Features { get; set; }
    public int WebsiteLimit { get; set; }
    public int ActiveWebsites { get; set; }

    /// <summary>The contact who owns the account, and the tenant it belongs to.</summary>
    public DbObjectId? OwnerId { get; set; }
    public DbObjectId? TenantId { get; set; }

    public DateTime? UpdatedOnUtc { get; set; }
}
