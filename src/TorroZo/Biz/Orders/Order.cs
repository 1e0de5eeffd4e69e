namespace TorroZo.Biz.Orders;

/// <summary>A stored order; the cache strategy keys and times it by this type.</summary>
public class Order : BaseEntity
{
}
