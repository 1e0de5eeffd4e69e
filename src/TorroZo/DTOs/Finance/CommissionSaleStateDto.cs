namespace TorroZo.DTOs.Finance;

/// <summary>The commission state of a promoted product variant: its counters and derived rates.</summary>
public class CommissionSaleStateDto
{
    public int DecaySteps { get; set; }
    public int EscalationEventCount { get; set; }
    public int EscalationCycleEventCount { get; set; }
    public decimal EscalationPremium { get; set; }
    public decimal? InitialRate { get; set; }
    public decimal AppliedRate { get; set; }
    public decimal? AppliedCapRate { get; set; }
    public bool HasB2cAudience { get; set; }
    public bool HasB2bAudience { get; set; }
    public DateTime? LastEvaluatedAt { get; set; }
}
