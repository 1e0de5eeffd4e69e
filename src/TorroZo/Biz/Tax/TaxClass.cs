namespace TorroZo.Biz.Tax;

/// <summary>The tax class of an item; service labour is taxed as standard.</summary>
public enum TaxClass
{
    Standard,
    Reduced,
    Exempt,
    ServiceLabor
}
