namespace TorroZo.DTOs.Finance;

/// <summary>An escalation event applied: the state after it, whether it was new, and whether the counters were reset.</summary>
public class CommissionEscalationResultDto
{
    public CommissionSaleStateDto State { get; set; } = new();
    public bool Recorded { get; set; }
    public bool CountersReset { get; set; }
}
