namespace TorroZo.Common.Platform.Directory;

/// <summary>A currency with its ISO 4217 code.</summary>
public class Currency : BaseEntity
{
    public string Name { get; set; } = string.Empty;

    public string ThreeLetterCode { get; set; } = string.Empty;

    /// <summary>The symbol shown with amounts, e.g. "£".</summary>
    public string? Display { get; set; }

    /// <summary>How many units of this currency one pound sterling buys.</summary>
    public decimal RateToOeSterling { get; set; }

    public DateTime? UpdatedOnUtc { get; set; }
}

/// <summary>Currencies.</summary>
public class CurrencyCollection : List<Currency>
{
}

/// <summary>One page (from 0) of currencies in the order of <see cref="DirectoryQuery.Sort"/>.</summary>
public class CurrencyQuery : DirectoryQuery
{
}
