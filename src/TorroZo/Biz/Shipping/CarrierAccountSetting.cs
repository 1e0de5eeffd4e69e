namespace TorroZo.Biz.Shipping;

/// <summary>A tenant's choice of account for one carrier, and the linked own-account config when it brings its own.</summary>
public class CarrierAccountSetting : BaseEntity
{
    public string? TenantId { get; set; }

    public string CarrierCode { get; set; } = string.Empty;

    public CarrierAccountMode AccountMode { get; set; }

    public DbObjectId? ByoCarrierConfigId { get; set; }

    public bool CredentialsValidated { get; set; }
}
