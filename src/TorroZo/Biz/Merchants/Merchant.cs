using System.Text.Json.Serialization;

namespace TorroZo.Biz.Merchants;

/// <summary>A stored merchant; the cache strategy keys and times it by this type.</summary>
public class Merchant : BaseEntity
{
    public string BusinessName { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public new MerchantStatus Status { get; set; }

    /// <summary>The same value as <see cref="BusinessName"/>, under the name some callers read.</summary>
    [JsonIgnore]
    public string Name { get => BusinessName; set => BusinessName = value; }

    /// <summary>The same value as <see cref="Status"/>, under the name some callers read.</summary>
    [JsonIgnore]
    public MerchantStatus MerchantStatus { get => Status; set => Status = value; }

    /// <summary>The ids of the orders placed with the merchant; campaign audiences are scoped by them.</summary>
    public List<string>? Orders { get; set; }
}
