namespace TorroZo.Common.Platform.Biz.Customers;

/// <summary>What a customer-group tag carries: the merchant that owns the group, and the customer count a search fills in.</summary>
public class CustomerGroupData
{
    public DbObjectId OwnerEntityId { get; set; }

    public int CustomerCount { get; set; }
}
