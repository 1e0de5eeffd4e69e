namespace TorroZo.Biz.Payments;

/// <summary>
/// One merchant's configuration of one payment gateway. The credentials are kept only as one
/// encrypted blob; their field names are kept beside it in the clear.
/// </summary>
public class MerchantGatewayConfig : BaseEntity
{
    public string MerchantId { get; set; } = string.Empty;

    public string GatewayCode { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public bool IsActive { get; set; }

    public bool IsSandbox { get; set; }

    public string EncryptedCredentials { get; set; } = string.Empty;

    public List<string> CredentialFieldNames { get; set; } = [];
}
