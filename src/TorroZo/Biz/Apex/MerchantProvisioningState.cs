namespace TorroZo.Biz.Apex;

/// <summary>Where a merchant's payment setup at Apex stands.</summary>
public enum MerchantProvisioningState
{
    Pending,
    Validating,
    ActionRequired,
    Approved,
    Provisioning,
    Active,
    Failed,
    Rejected,
    Cancelled,
    Expired
}
