namespace TorroZo.Biz.Shipping;

/// <summary>The parts of a shipping address that tax and shipping are computed from.</summary>
public class Address
{
    /// <summary>ISO-2 country code.</summary>
    public string? Country { get; set; }

    /// <summary>State or region code.</summary>
    public string? State { get; set; }

    public string? PostalCode { get; set; }
}
