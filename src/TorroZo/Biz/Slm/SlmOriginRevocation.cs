namespace TorroZo.Biz.Slm;

/// <summary>A revoked Origin principal: every token whose subject it is is refused.</summary>
public class SlmOriginRevocation : BaseEntity
{
    public string OriginPrincipalId { get; set; } = string.Empty;

    public string? Reason { get; set; }
}
