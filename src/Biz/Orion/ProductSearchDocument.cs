namespace TorroZo.Services.Platform.Biz.Orion;

/// <summary>A product as kept in the search projection.</summary>
public class ProductSearchDocument
{
}
