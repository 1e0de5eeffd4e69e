/*
 * Feeds fixed order lines and a London address through the static tax and shipping engine. Simple
 * mode uses a profile's flat rate and fee. Real mode picks shipping from zones and methods and tax
 * from dated rates, under exclusive and inclusive pricing. The results are checked against
 * hand-worked totals.
 */
using TorroZo;
using TorroZo.Biz.Orders;
using TorroZo.Biz.Shipping;
using TorroZo.Biz.Tax;
using TorroZo.Services.Platform.Biz.TaxShipping;

namespace Platform.Tests;

public class TaxShippingTests
{
    private static readonly Address London = new() { Country = "GB", State = "ENG", PostalCode = "SW1A 1AA" };

    /// <summary>
    /// The lines total 80 Standard (2 × 40), 20 ServiceLabor and 10 Exempt, a subtotal of 110. Only
    /// the first line has a weight.
    /// </summary>
    private static readonly OrderItem[] Items =
    [
        new() { Id = DbObjectId.NewId(), Price = 40m, Quantity = 2, TaxClass = TaxClass.Standard, Weight = 1.5m },
        new() { Id = DbObjectId.NewId(), Price = 20m, Quantity = 1, TaxClass = TaxClass.ServiceLabor },
        new() { Price = 10m, Quantity = 1, TaxClass = TaxClass.Exempt }
    ];

    [Fact]
    public void Simple_mode_taxes_lines_and_shipping_at_the_flat_rate_and_adds_the_flat_fee()
    {
        var profile = new TaxProfile { SimpleTaxRate = 0.2m, SimpleShippingFee = 4.95m, ShippingTaxable = true };

        var result = TaxShippingEngine.Recompute(Items, new TaxShippingContext(London, TaxComputationMode.SimpleMode, profile, [], [], []));

        // Worked: tax is 20% of 80 + 20 + 4.95 shipping = 104.95, which is 20.99; the Exempt line
        // is left out. The total is 110 + 20.99 + 4.95 = 135.94.
        Assert.Equal((110m, 20.99m, 4.95m, 135.94m), (result.Subtotal, result.TaxAmount, result.ShippingAmount, result.TotalAmount));
        Assert.Equal(ShippingRateSource.Synthesized, result.AppliedShipping!.RateSource);
        Assert.Equal(3, result.LineTaxes.Count);
    }

    [Theory]
    [InlineData(TaxPricingMode.Exclusive, 21.10, 133.10)]
    [InlineData(TaxPricingMode.Inclusive, 17.58, 112.00)]
    public void Real_mode_picks_the_cheapest_method_for_the_most_specific_zone_and_the_rate_in_force(
        TaxPricingMode pricing, double tax, double total)
    {
        var country = new ShippingZone { IsActive = true, CountryCode = "GB", BaseRate = 6m, RatePerWeight = 1m, WeightUnit = "kg", Id = DbObjectId.NewId() };
        // This zone also matches the address country and adds a postal prefix that the address
        // SW1A 1AA matches, making it the more specific zone.
        var london = new ShippingZone { IsActive = true, CountryCode = "GB", PostalCodePrefixes = ["SW"], BaseRate = 4m, RatePerWeight = 0.5m, WeightUnit = "kg", Id = DbObjectId.NewId() };
        ShippingMethod[] methods =
        [
            new() { IsActive = true, Name = "Flat", Type = ShippingMethodType.Flat, FlatRate = 9.99m },
            new() { IsActive = true, Name = "Zoned", Type = ShippingMethodType.Zone, ZoneIds = [london.Id], Id = DbObjectId.NewId() },
            new() { IsActive = true, Name = "Weight", Type = ShippingMethodType.ByWeight, WeightTiers = [new() { MinWeight = 0, MaxWeight = 3, Rate = 2m }, new() { MinWeight = 3, MaxWeight = 10, Rate = 7m }] },
            new() { IsActive = false, Name = "Retired", Type = ShippingMethodType.Flat }
        ];
        TaxRate[] rates =
        [
            new() { IsActive = true, TaxClass = TaxClass.Standard, CountryCode = "GB", Rate = 0.2m, EffectiveFrom = new DateTime(2020, 1, 1) },
            new() { IsActive = true, TaxClass = TaxClass.Standard, CountryCode = "GB", RegionCode = "ENG", Rate = 0.175m, EffectiveFrom = new DateTime(2010, 1, 1), EffectiveTo = new DateTime(2019, 12, 31) },
            new() { IsActive = true, TaxClass = TaxClass.Standard, CountryCode = "GB", RegionCode = "ENG", Rate = 0.25m, EffectiveFrom = DateTime.UtcNow.AddYears(1) }
        ];
        var profile = new TaxProfile { PricingMode = pricing, ShippingTaxable = true };

        var context = new TaxShippingContext(London, TaxComputationMode.Real, profile, rates, methods, [country, london]);
        var result = TaxShippingEngine.Recompute(Items, context, [new OrderFee { Amount = 1.50m }], [new OrderDiscount { Amount = 5m }]);

        // 5.50 matches the London zone's base 4 plus 0.5 per kg over the 3 kg of the first line (2
        // × 1.5).
        Assert.Equal(("Zoned", 5.50m, london.Id.ToString(), ShippingRateSource.ZoneRate), (result.AppliedShipping!.MethodName,
            result.ShippingAmount, result.AppliedShipping.ZoneId, result.AppliedShipping.RateSource));
        // Exclusive: 20% of 80 + 20 + 5.50 shipping = 105.5 gives 21.10, and the total is 110 +
        // 5.50 + 21.10 + 1.50 fee − 5 discount = 133.10. Inclusive: the tax is taken out of 105.5
        // as 105.5 × 0.2 / 1.2 ≈ 17.58, and the total is 110 + 5.50 + 1.50 − 5 = 112.
        Assert.Equal(((decimal)tax, (decimal)total), (result.TaxAmount, result.TotalAmount));
        // Only the Exempt line carries an exemption reason, and it names its tax class.
        Assert.Equal(["TaxClass=Exempt"], result.LineTaxes.Values.Select(t => t.ExemptionReason).OfType<string>());
        // A tax-exempt customer pays no tax at all.
        Assert.Equal(0m, TaxShippingEngine.Recompute(Items, context with { CustomerTaxExempt = true }).TaxAmount);
    }
}
