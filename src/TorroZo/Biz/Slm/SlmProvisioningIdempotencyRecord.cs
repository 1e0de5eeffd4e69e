namespace TorroZo.Biz.Slm;

/// <summary>
/// The answer a provisioning call gave under its idempotency key, with the hash of what it asked for:
/// the same key and request replay the answer until it expires.
/// </summary>
public class SlmProvisioningIdempotencyRecord : BaseEntity
{
    public string IdempotencyKey { get; set; } = string.Empty;

    public string MerchantId { get; set; } = string.Empty;

    public string PayloadHash { get; set; } = string.Empty;

    public string OriginTenantId { get; set; } = string.Empty;

    public SlmMode Mode { get; set; }

    public DateTime ExpiresAtUtc { get; set; }
}
