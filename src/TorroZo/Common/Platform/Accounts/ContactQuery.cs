namespace TorroZo.Common.Platform.Accounts;

/// <summary>Which contacts to find; each id that is set must match.</summary>
public class ContactQuery
{
    public DbObjectId ContactId { get; set; }
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId AssociatedMerchantId { get; set; }
}
