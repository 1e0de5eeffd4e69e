namespace TorroZo.Common.Platform.Accounts;

/// <summary>Which contacts to find; each id and the email that is set must match (the email in any case).</summary>
public class ContactQuery
{
    public DbObjectId ContactId { get; set; }
    public DbObjectId? OwnerMerchantId { get; set; }
    public DbObjectId AssociatedMerchantId { get; set; }
    public string? Email { get; set; }
}
