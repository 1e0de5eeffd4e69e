namespace TorroZo.Services.Platform.Biz.Orion.Contracts;

/// <summary>The products a storefront search found.</summary>
public class ProductSearchResult
{
}
