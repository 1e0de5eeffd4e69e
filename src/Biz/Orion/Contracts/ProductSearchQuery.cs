namespace TorroZo.Services.Platform.Biz.Orion.Contracts;

/// <summary>A storefront product search.</summary>
public class ProductSearchQuery
{
}
