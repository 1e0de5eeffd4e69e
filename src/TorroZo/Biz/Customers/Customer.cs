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

    /// <summary>When the customer was deleted; a deleted customer is opted out of campaigns.</summary>
    public DateTime? DeletedAt { get; set; }

    /// <summary>What the customer has spent in all.</summary>
    public decimal TotalSpent { get; set; }
}
