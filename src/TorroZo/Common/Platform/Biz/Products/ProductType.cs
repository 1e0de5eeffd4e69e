namespace TorroZo.Common.Platform.Biz.Products;

/// <summary>What kind of product a catalogue product is; a SUBSCRIPTION is sold as a recurring plan.</summary>
public enum ProductType
{
    STANDARD,
    SUBSCRIPTION
}
