namespace TorroZo.Biz.Payments;

/// <summary>A stored payment; the cache strategy keys and times it by this type.</summary>
public class Payment : BaseEntity
{
}
