namespace TorroZo.DTOs.Payments;

/// <summary>A merchant's request to configure a payment gateway; credentials, when given, replace the stored set.</summary>
public class MerchantGatewayConfigRequestDto
{
    public string GatewayCode { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public bool IsActive { get; set; }

    public bool IsSandbox { get; set; }

    public Dictionary<string, string>? Credentials { get; set; }
}
