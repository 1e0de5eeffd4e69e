namespace TorroZo.Biz.Finance;

/// <summary>A business expense, filed under a category.</summary>
public class Expense : BaseEntity
{
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public DateTime IncurredOnUtc { get; set; }
}
