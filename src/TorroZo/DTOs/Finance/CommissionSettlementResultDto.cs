namespace TorroZo.DTOs.Finance;

/// <summary>A settled promotion sale: the state after it, the rate applied, the commission and whether the counters were reset.</summary>
public class CommissionSettlementResultDto
{
    public CommissionSaleStateDto State { get; set; } = new();
    public decimal AppliedRate { get; set; }
    public decimal CommissionAmount { get; set; }
    public bool CountersReset { get; set; }
}
