using TorroZo.Common.Platform.Directory;

namespace TorroZo.Common.Platform.Biz.Products;

/// <summary>A price of a product: the unit amount, its currency, and what the price is for.</summary>
public class Price : BaseEntity
{
    public decimal UnitPrice { get; set; }
    public Currency? Currency { get; set; }
    public PricePurpose PricePurpose { get; set; }
}
