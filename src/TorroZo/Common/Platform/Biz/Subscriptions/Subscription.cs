namespace TorroZo.Common.Platform.Biz.Subscriptions;

/// <summary>A customer's subscription with a merchant.</summary>
public class Subscription : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId CustomerId { get; set; }
}
