namespace TorroZo.Biz.Merchants;

/// <summary>A stored merchant; the cache strategy keys and times it by this type.</summary>
public class Merchant : BaseEntity
{
    public string BusinessName { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public new MerchantStatus Status { get; set; }
}
