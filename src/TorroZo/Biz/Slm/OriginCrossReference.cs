namespace TorroZo.Biz.Slm;

/// <summary>A merchant provisioned at Origin: the Origin tenant (enrolment) it got and the mode it runs in.</summary>
public class OriginCrossReference : BaseEntity
{
    public string MerchantId { get; set; } = string.Empty;

    public string OriginTenantId { get; set; } = string.Empty;

    public SlmMode Mode { get; set; }
}
