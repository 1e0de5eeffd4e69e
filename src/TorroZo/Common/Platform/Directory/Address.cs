/*
 * Defines what an address is for, and the address a merchant keeps for one of its contacts or
 * customers, with the name, phone and email of the person to reach there.
 */
namespace TorroZo.Common.Platform.Directory;

/// <summary>What an address is used for.</summary>
public enum AddressPurpose
{
    General,
    Billing,
    Shipping,
    Business
}

/// <summary>A merchant's address of a contact or a customer, with the person to reach there.</summary>
public class Address : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }

    /// <summary>
    /// Both owner ids are nullable, and nothing here requires exactly one of them to be set.
    /// </summary>
    public DbObjectId? OwnerContactId { get; set; }

    public DbObjectId? OwnerCustomerId { get; set; }

    public string? Name { get; set; }

    public string? ContactFullName { get; set; }

    public string? ContactFirstName { get; set; }

    public string? ContactMiddleName { get; set; }

    public string? ContactLastName { get; set; }

    public string? ContactPhoneNumber { get; set; }

    public string? ContactEmail { get; set; }

    public string? AddressLine1 { get; set; }

    public string? AddressLine2 { get; set; }

    public string? AddressLine3 { get; set; }

    public string? TownCity { get; set; }

    public string? ZipPostcode { get; set; }

    public string? StateProvince { get; set; }

    public string? Country { get; set; }

    /// <summary>
    /// Left unset, it is General, the first AddressPurpose member.
    /// </summary>
    public AddressPurpose AddressPurpose { get; set; }
}
