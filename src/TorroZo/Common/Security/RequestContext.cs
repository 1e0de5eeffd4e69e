namespace TorroZo.Common.Security;

/// <summary>
/// Who a call is made for: a merchant-scoped caller carries its merchant id; a platform-wide
/// caller carries none.
/// </summary>
public class RequestContext
{
    public DbObjectId? MerchantId { get; set; }
}
