namespace TorroZo.Common.Platform.Biz.Customers;

/// <summary>What a customer-group tag carries: the merchant that owns the group.</summary>
public class CustomerGroupData
{
    public DbObjectId OwnerEntityId { get; set; }
}
