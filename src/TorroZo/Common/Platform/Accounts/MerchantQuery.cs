namespace TorroZo.Common.Platform.Accounts;

/// <summary>One page (from 0) of merchants whose name holds <see cref="Name"/> (in any case).</summary>
public class MerchantQuery
{
    public string? Name { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; } = 100;
}

/// <summary>Merchants found by a <see cref="MerchantQuery"/>.</summary>
public class MerchantCollection : List<Merchant>
{
}
