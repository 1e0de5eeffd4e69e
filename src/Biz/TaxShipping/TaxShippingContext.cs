using TorroZo.Biz.Shipping;
using TorroZo.Biz.Tax;

namespace TorroZo.Services.Platform.Biz.TaxShipping;

/// <summary>
/// Tax and shipping calculation context.
/// </summary>
public sealed record TaxShippingContext(
    /// <summary>Shipping address for tax and shipping calculation.</summary>
    Address ShippingAddress,

    /// <summary>How tax is computed.</summary>
    TaxComputationMode ComputationMode,

    /// <summary>Resolved tax profile.</summary>
    TaxProfile Profile,

    /// <summary>Active tax rates for the jurisdiction.</summary>
    IReadOnlyList<TaxRate> ActiveTaxRates,

    /// <summary>Active shipping methods.</summary>
    IReadOnlyList<ShippingMethod> ActiveShippingMethods,

    /// <summary>Existing shipping zones for zone-scoped methods.</summary>
    IReadOnlyList<ShippingZone> Zones,

    /// <summary>Whether the customer is exempt from sales tax in this context.</summary>
    bool CustomerTaxExempt = false,

    /// <summary>Customer sales-tax exemption reason, if present.</summary>
    string? ExemptionReason = null);

/// <summary>
/// Tax and shipping calculation result.
/// </summary>
public sealed class TaxShippingResult
{
    /// <summary>Items subtotal.</summary>
    public decimal Subtotal { get; init; }

    /// <summary>Calculated tax amount.</summary>
    public decimal TaxAmount { get; init; }

    /// <summary>Calculated shipping amount.</summary>
    public decimal ShippingAmount { get; init; }

    /// <summary>Fee total.</summary>
    public decimal FeeTotal { get; init; }

    /// <summary>Discount total.</summary>
    public decimal DiscountTotal { get; init; }

    /// <summary>Final total amount.</summary>
    public decimal TotalAmount { get; init; }

    /// <summary>Applied shipping provenance.</summary>
    public AppliedShipping? AppliedShipping { get; init; }

    /// <summary>Per-line tax amounts keyed by cart line id.</summary>
    public Dictionary<string, AppliedTax> LineTaxes { get; init; } = new();
}
