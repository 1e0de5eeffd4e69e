namespace TorroZo.Biz.Shipping;

/// <summary>A carrier account's credentials, encrypted as one JSON object of fields, and its options.</summary>
public class CarrierConfig : BaseEntity
{
    /// <summary>The owning tenant for customer-owned credentials; empty for platform ones.</summary>
    public string? TenantId { get; set; }

    public string CarrierCode { get; set; } = string.Empty;

    public CarrierAccountMode AccountMode { get; set; }

    public string AccountLabel { get; set; } = string.Empty;

    public string EncryptedCredentials { get; set; } = string.Empty;

    public string? EncryptedWebhookSecret { get; set; }

    public bool IsSandbox { get; set; }

    public int? VoidWindowDays { get; set; }

    public bool IsActive { get; set; }
}
