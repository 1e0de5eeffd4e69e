namespace TorroZo.Biz.Products;

/// <summary>A stored product; the cache strategy keys and times it by this type.</summary>
public class Product : BaseEntity
{
}
