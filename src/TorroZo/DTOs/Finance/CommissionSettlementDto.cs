namespace TorroZo.DTOs.Finance;

/// <summary>A promotion sale to settle: channel and sub-source by name, product (24-hex id) and variant, audience (B2c/B2b), when, and the amount.</summary>
public class CommissionSettlementDto
{
    public string Channel { get; set; } = string.Empty;
    public string SubSource { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string? VariantId { get; set; }
    public string Audience { get; set; } = string.Empty;
    public DateTime? OccurredAt { get; set; }
    public decimal SaleAmount { get; set; }
}
