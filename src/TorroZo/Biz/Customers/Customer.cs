using TorroZo.Common.Platform.Biz.Customers;
using TorroZo.Common.Platform.Directory;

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

    /// <summary>The merchant's customer groups the customer is in.</summary>
    public List<Tag<CustomerGroupData>>? CustomerGroups { get; set; }
}
