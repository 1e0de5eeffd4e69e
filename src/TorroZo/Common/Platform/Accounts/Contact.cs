namespace TorroZo.Common.Platform.Accounts;

/// <summary>A person known to the platform: a merchant's staff member or a customer's contact.</summary>
public class Contact : BaseEntity
{
    public string? PrimaryEmail { get; set; }

    public string? FirstName { get; set; }

    public string? LastName { get; set; }

    /// <summary>The merchant whose records hold this contact.</summary>
    public DbObjectId OwnerMerchantId { get; set; }

    /// <summary>The merchant the contact works for or buys from.</summary>
    public DbObjectId? AssociatedMerchantId { get; set; }
}
