namespace TorroZo.Biz.Finance;

/// <summary>An invoice to a customer; its status is free text (e.g. Draft, Sent, Paid).</summary>
public class Invoice : BaseEntity
{
    public string InvoiceNumber { get; set; } = string.Empty;
    public string CustomerId { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string CurrencyCode { get; set; } = "GBP";
    public DateTime? DueDateUtc { get; set; }
    public new string Status { get; set; } = "Draft";
}
