namespace TorroZo.Biz.Slm;

/// <summary>How many sandbox tenants a merchant has been provisioned (bounded by nexus:slm:sandbox:ceilings).</summary>
public class SlmSandboxQuota : BaseEntity
{
    public string MerchantId { get; set; } = string.Empty;

    public int SandboxTenants { get; set; }
}
