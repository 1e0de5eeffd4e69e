namespace TorroZo.Biz.Merchants;

/// <summary>A stored merchant; the cache strategy keys and times it by this type.</summary>
public class Merchant : BaseEntity
{
}
