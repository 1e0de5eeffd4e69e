namespace TorroZo.Biz.Finance;

/// <summary>A payment received against an invoice.</summary>
public class Payment : BaseEntity
{
    public string InvoiceId { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string? Method { get; set; }
    public DateTime PaidAtUtc { get; set; }
}
