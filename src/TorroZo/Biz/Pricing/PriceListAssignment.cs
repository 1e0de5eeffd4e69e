namespace TorroZo.Biz.Pricing;

/// <summary>A price list given to one customer or to one customer group.</summary>
public class PriceListAssignment : BaseEntity
{
    public DbObjectId PriceListId { get; set; }

    public string? CustomerId { get; set; }

    public string? CustomerGroupId { get; set; }
}
