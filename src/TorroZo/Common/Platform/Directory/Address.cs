namespace TorroZo.Common.Platform.Directory;

/// <summary>A postal address held for a merchant, one of its contacts or one of its customers.</summary>
public class Address : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId? OwnerContactId { get; set; }
    public DbObjectId? OwnerCustomerId { get; set; }
    public string? Name { get; set; }
    public string? ContactFirstName { get; set; }
    public string? ContactLastName { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactPhoneNumber { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? TownCity { get; set; }
    public string? ZipPostcode { get; set; }
}
