using TorroZo.DTOs.Customers;
using TorroZo.Common.Platform.Biz.Customers;

namespace TorroZo.Biz.Customers;

/// <summary>A store customer, who signs in with email and password.</summary>
public class Customer : BaseEntity
{
    public string Email { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    /// <summary>The customer group whose price list applies when the customer has none of its own.</summary>
    public string? CustomerGroupId { get; set; }

    /// <summary>The merchant the customer buys from.</summary>
    public DbObjectId OwnerMerchantId { get; set; }

    /// <summary>The first and last name.</summary>
    public string Name => $"{FirstName} {LastName}".Trim();

    public string? Phone { get; set; }

    public Address? Address { get; set; }

    public CustomerPreferences? Preferences { get; set; }

    /// <summary>When the customer's personal data was erased.</summary>
    public DateTime? DeletedAt { get; set; }

    /// <summary>The request id of the last erasure run on the customer.</summary>
    public string? LastErasureRequestId { get; set; }

    /// <summary>The merchant's customer groups the customer is in.</summary>
    public List<TorroZo.Common.Platform.Directory.Tag<CustomerGroupData>>? CustomerGroups { get; set; }

    /// <summary>What the customer has spent in all.</summary>
    public decimal TotalSpent { get; set; }
}
