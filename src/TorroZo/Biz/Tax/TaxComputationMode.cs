namespace TorroZo.Biz.Tax;

/// <summary>How tax and shipping are computed: flat settings, or zones and jurisdiction rates.</summary>
public enum TaxComputationMode
{
    SimpleMode,
    Real
}
