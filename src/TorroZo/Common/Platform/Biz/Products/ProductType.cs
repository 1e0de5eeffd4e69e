namespace TorroZo.Common.Platform.Biz.Products;

/// <summary>What kind of thing a product sells; a subscription product is a plan billed each period.</summary>
public enum ProductType
{
    PHYSICAL,
    SUBSCRIPTION
}
