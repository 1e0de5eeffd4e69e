namespace TorroZo.Common.Platform.Biz.Suppliers;

/// <summary>A merchant's manufacturer (supplier), numbered per merchant.</summary>
public class Manufacturer : BaseEntity
{
    public string? ManufacturerNumber { get; set; }

    public DbObjectId OwnerMerchantId { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>The two-letter ISO code of the manufacturer's country.</summary>
    public string? CountryCode { get; set; }
}
