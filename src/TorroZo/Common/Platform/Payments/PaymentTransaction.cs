namespace TorroZo.Common.Platform.Payments;

/// <summary>One payment taken or refunded for a merchant.</summary>
public class PaymentTransaction : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId? CustomerId { get; set; }
}
