namespace TorroZo.Biz.Tax;

/// <summary>How amounts are rounded to two decimals at a midpoint.</summary>
public enum TaxRoundingMode
{
    AwayFromZero,
    BankersRounding
}
