namespace TorroZo.Services.Platform.Core.Accounts;

/// <summary>A currency in the merchant context, with how amounts in it are written.</summary>
public class CurrencyDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Symbol { get; set; }
    public string SymbolPosition { get; set; } = string.Empty;
    public int DecimalPlaces { get; set; }
    public string DecimalSeparator { get; set; } = string.Empty;
    public string ThousandSeparator { get; set; } = string.Empty;
    public decimal RateToOeSterling { get; set; }
    public bool IsActive { get; set; }
    public bool IsDefault { get; set; }
    public DateTime? UpdatedDate { get; set; }
}
