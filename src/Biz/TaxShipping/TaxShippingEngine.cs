/*
 * Computes an order's pricing in one pass: it rounds and sums line amounts into a subtotal, builds
 * an AppliedTax record for each line, picks the cheapest eligible shipping method, and then folds
 * shipping tax, fees and discounts into a total. Every step reads the same TaxShippingContext and
 * uses one rounding mode taken from the profile, so all amounts are rounded to two decimals the
 * same way. ComputationMode splits the work: SimpleMode applies a flat tax rate and a flat
 * shipping fee, while Real mode resolves zones and effective-dated tax rates by jurisdiction
 * specificity. The class holds no state and every method is static.
 */
using TorroZo.Biz.Orders;
using TorroZo.Biz.Shipping;
using TorroZo.Biz.Tax;

namespace TorroZo.Services.Platform.Biz.TaxShipping;

public static class TaxShippingEngine
{
    /// <summary>
    /// Number of decimal places Round uses for every currency amount.
    /// </summary>
    private const int CurrencyDecimals = 2;

    public static TaxShippingResult Recompute(
        IReadOnlyList<OrderItem> items,
        TaxShippingContext context,
        IReadOnlyList<OrderFee>? fees = null,
        IReadOnlyList<OrderDiscount>? discounts = null)
    {
        // Without a profile the rounding mode is the enum's default value; Round treats every mode
        // except BankersRounding as away-from-zero rounding.
        var roundingMode = context.Profile?.RoundingMode ?? default(TaxRoundingMode);
        // Without a profile, prices are treated as tax-exclusive.
        var pricingMode = context.Profile?.PricingMode ?? TaxPricingMode.Exclusive;

        decimal subtotal = 0m;
        foreach (var item in items)
        {
            // Each line is rounded before summing, so the subtotal is a sum of rounded line
            // amounts. For example, 3 × 1.335 = 4.005 adds 4.01 when rounding away from zero and
            // 4.00 with BankersRounding.
            subtotal += Round(item.Price * item.Quantity, roundingMode);
        }

        var lineTaxes = new Dictionary<string, AppliedTax>();
        decimal totalTax = 0m;

        foreach (var item in items)
        {
            var appliedTax = ComputeLineTax(item, subtotal, context, pricingMode, roundingMode);
            // A line without an Id gets a fresh random key on each call, so its entry cannot be
            // matched across recomputes. Lines that share an Id keep only the last AppliedTax in
            // the dictionary, while totalTax still includes every line.
            var lineKey = item.Id.IsNullOrEmpty() ? Guid.NewGuid().ToString("N") : item.Id.ToString()!;
            lineTaxes[lineKey] = appliedTax;
            totalTax += appliedTax.TaxAmount;
        }

        // Null when Real mode finds no active method or no method yields a rate, and shipping is
        // then zero.
        var shippingResult = ResolveShipping(items, subtotal, context, roundingMode);
        decimal shippingAmount = shippingResult?.ResolvedRate ?? 0m;

        // Shipping is taxed only when the chosen result is flagged taxable, and that flag comes
        // from the profile's ShippingTaxable setting.
        if (shippingResult is { IsTaxable: true } && context.ComputationMode == TaxComputationMode.Real && !context.CustomerTaxExempt)
        {
            var shippingTax = ComputeShippingTax(items, subtotal, shippingAmount, context, pricingMode, roundingMode);
            totalTax += shippingTax;
        }
        else if (shippingResult is { IsTaxable: true } && context.ComputationMode == TaxComputationMode.SimpleMode)
        {
            var flatRate = context.Profile?.SimpleTaxRate ?? 0m;
            // SimpleMode taxes shipping at the flat rate with no inclusive extraction, so 10.00
            // shipping at 0.08 adds 0.80.
            totalTax += Round(shippingAmount * flatRate, roundingMode);
        }

        decimal feeTotal = 0m;
        if (fees is not null)
        {
            foreach (var fee in fees)
            {
                // Each fee and each discount is rounded on its own and taken as given, with no
                // check on its sign.
                feeTotal += Round(fee.Amount, roundingMode);
            }
        }

        decimal discountTotal = 0m;
        if (discounts is not null)
        {
            foreach (var discount in discounts)
            {
                discountTotal += Round(discount.Amount, roundingMode);
            }
        }

        var roundedSubtotal = Round(subtotal, roundingMode);
        var roundedTax = Round(totalTax, roundingMode);
        var roundedShipping = Round(shippingAmount, roundingMode);
        // With inclusive pricing the tax is already inside the line prices, so it is reported but
        // not added again.
        var inclusiveOffset = pricingMode == TaxPricingMode.Inclusive ? 0m : roundedTax;
        // Exclusive example: subtotal 100.00 + tax 20.00 + shipping 5.00 + fees 2.00 − discounts
        // 10.00 = 117.00. Inclusive pricing with the same figures gives 97.00.
        var total = roundedSubtotal + inclusiveOffset + roundedShipping + feeTotal - discountTotal;

        return new TaxShippingResult
        {
            Subtotal = roundedSubtotal,
            TaxAmount = roundedTax,
            ShippingAmount = roundedShipping,
            FeeTotal = feeTotal,
            DiscountTotal = discountTotal,
            TotalAmount = total,
            AppliedShipping = shippingResult,
            LineTaxes = lineTaxes
        };
    }

    // =====================================================================
    // Tax resolution (BR-16-021..026, BR-16-036)
    // =====================================================================

    private static AppliedTax ComputeLineTax(
        OrderItem item,
        decimal orderSubtotal,
        TaxShippingContext context,
        TaxPricingMode pricingMode,
        TaxRoundingMode roundingMode)
    {
        // The line amount is rounded exactly as in Recompute, so each line's taxable amount
        // matches its share of the subtotal.
        var lineAmount = Round(item.Price * item.Quantity, roundingMode);

        // Empty state and postal strings become null, so ResolveRate treats them as absent. A
        // missing country becomes an empty string, which matches only rates that have an empty
        // country code.
        var jurisdiction = new TaxJurisdictionSnapshot
        {
            CountryCode = context.ShippingAddress.Country ?? string.Empty,
            RegionCode = string.IsNullOrEmpty(context.ShippingAddress.State) ? null : context.ShippingAddress.State,
            PostalCode = string.IsNullOrEmpty(context.ShippingAddress.PostalCode) ? null : context.ShippingAddress.PostalCode
        };

        var appliedTax = new AppliedTax
        {
            JurisdictionSnapshot = jurisdiction,
            IsInclusive = pricingMode == TaxPricingMode.Inclusive
        };

        // SimpleMode skips the ServiceLabor mapping, customer exemption and rate lookup. Only an
        // Exempt class zeroes the tax, and the flat rate is applied exclusively even when pricing
        // is inclusive.
        if (context.ComputationMode == TaxComputationMode.SimpleMode)
        {
            var flatRate = context.Profile?.SimpleTaxRate ?? 0m;
            appliedTax.TaxClass = item.TaxClass;
            appliedTax.RateApplied = flatRate;
            appliedTax.TaxableAmount = lineAmount;
            appliedTax.TaxAmount = item.TaxClass == TaxClass.Exempt
                ? 0m
                : Round(lineAmount * flatRate, roundingMode);
            return appliedTax;
        }

        var effectiveClass = ResolveEffectiveClass(item.TaxClass);

        // The class exemption is checked before the customer exemption, so an exempt-class line
        // always reports TaxClass=Exempt as its reason.
        if (effectiveClass == TaxClass.Exempt)
        {
            appliedTax.TaxClass = item.TaxClass;
            appliedTax.RateApplied = 0m;
            appliedTax.TaxableAmount = lineAmount;
            appliedTax.TaxAmount = 0m;
            appliedTax.ExemptionReason = "TaxClass=Exempt";
            return appliedTax;
        }

        if (context.CustomerTaxExempt)
        {
            appliedTax.TaxClass = item.TaxClass;
            appliedTax.RateApplied = 0m;
            appliedTax.TaxableAmount = lineAmount;
            appliedTax.TaxAmount = 0m;
            appliedTax.ExemptionReason = context.ExemptionReason ?? "CustomerTaxExempt";
            return appliedTax;
        }

        // Rates are matched against the current UTC time, not an order date.
        var rate = ResolveRate(context.ActiveTaxRates, jurisdiction, effectiveClass, DateTime.UtcNow);

        appliedTax.TaxClass = item.TaxClass;
        appliedTax.RateApplied = rate;
        appliedTax.TaxableAmount = lineAmount;

        // Inclusive prices already contain the tax, so it is extracted: 120.00 at 0.20 gives 120 ×
        // 0.2 / 1.2 = 20.00. A zero rate goes to the other branch and yields zero either way.
        if (appliedTax.IsInclusive && rate > 0m)
        {
            appliedTax.TaxAmount = Round(lineAmount * rate / (1m + rate), roundingMode);
        }
        else
        {
            // Exclusive tax is added on top, so 100.00 at 0.20 gives 20.00.
            appliedTax.TaxAmount = Round(lineAmount * rate, roundingMode);
        }

        return appliedTax;
    }

    private static decimal ComputeShippingTax(
        IReadOnlyList<OrderItem> items,
        decimal subtotal,
        decimal shippingAmount,
        TaxShippingContext context,
        TaxPricingMode pricingMode,
        TaxRoundingMode roundingMode)
    {
        // Builds the same jurisdiction as ComputeLineTax, so shipping and lines resolve their
        // rates against one address.
        var jurisdiction = new TaxJurisdictionSnapshot
        {
            CountryCode = context.ShippingAddress.Country ?? string.Empty,
            RegionCode = string.IsNullOrEmpty(context.ShippingAddress.State) ? null : context.ShippingAddress.State,
            PostalCode = string.IsNullOrEmpty(context.ShippingAddress.PostalCode) ? null : context.ShippingAddress.PostalCode
        };

        if (context.ComputationMode == TaxComputationMode.SimpleMode)
        {
            var flatRate = context.Profile?.SimpleTaxRate ?? 0m;
            return Round(shippingAmount * flatRate, roundingMode);
        }

        // Shipping takes the effective class of the non-exempt line with the largest rounded
        // amount, so a 50.00 Reduced line beats a 30.00 Standard line. With no such line it falls
        // back to Standard. OrderByDescending is stable, so ties keep the first line in input
        // order.
        var shippingTaxClass = items
            .Where(i => ResolveEffectiveClass(i.TaxClass) != TaxClass.Exempt)
            .OrderByDescending(i => Round(i.Price * i.Quantity, roundingMode))
            .Select(i => ResolveEffectiveClass(i.TaxClass))
            .FirstOrDefault(TaxClass.Standard);

        var rate = ResolveRate(context.ActiveTaxRates, jurisdiction, shippingTaxClass, DateTime.UtcNow);
        // If no rate matches or the rate is zero, shipping is untaxed.
        if (rate <= 0m)
        {
            return 0m;
        }

        if (pricingMode == TaxPricingMode.Inclusive)
        {
            // Inclusive extraction works as it does for line tax: 12.00 shipping at 0.20 carries
            // 2.00 tax.
            return Round(shippingAmount * rate / (1m + rate), roundingMode);
        }

        return Round(shippingAmount * rate, roundingMode);
    }

    // =====================================================================
    // Shipping resolution (BR-16-031..035) — select cheapest eligible method
    // =====================================================================

    private static AppliedShipping? ResolveShipping(
        IReadOnlyList<OrderItem> items,
        decimal subtotal,
        TaxShippingContext context,
        TaxRoundingMode roundingMode)
    {
        // SimpleMode always returns a synthesized flat-fee result and never null, even when the
        // fee is zero.
        if (context.ComputationMode == TaxComputationMode.SimpleMode)
        {
            var fee = context.Profile?.SimpleShippingFee ?? 0m;
            return new AppliedShipping
            {
                MethodType = nameof(ShippingMethodType.Flat),
                MethodName = "Simple flat fee",
                ResolvedRate = Round(fee, roundingMode),
                RateSource = ShippingRateSource.Synthesized,
                IsTaxable = context.Profile?.ShippingTaxable == true
            };
        }

        // Inactive methods are dropped first, and if none are left no shipping is applied.
        var methods = context.ActiveShippingMethods.Where(m => m.IsActive).ToList();
        if (methods.Count == 0)
        {
            return null;
        }

        var zone = ResolveZone(context.Zones, context.ShippingAddress);
        // A missing weight counts as zero. Weight is per unit and is multiplied by quantity.
        var totalWeight = items.Sum(i => (i.Weight ?? 0m) * i.Quantity);

        AppliedShipping? best = null;

        foreach (var method in methods)
        {
            // A zone-restricted method is skipped only when a zone was resolved and is not in its
            // list. When no zone matched, restricted methods stay eligible.
            if (method.ZoneIds.Count > 0 && zone != null && !method.ZoneIds.Contains(zone.Id))
            {
                continue;
            }

            var rate = ComputeMethodRate(method, zone, subtotal, totalWeight, context, roundingMode);
            // A null rate means the method cannot price this order, for example no weight tier
            // fits or a Zone method has no zone, so the method is skipped.
            if (rate == null)
            {
                continue;
            }

            var candidate = new AppliedShipping
            {
                ShippingMethodId = method.Id.ToString(),
                MethodType = method.Type.ToString(),
                MethodName = method.Name,
                ResolvedRate = Round(rate.Value, roundingMode),
                IsFreeShipping = rate.Value == 0m
            };

            // This uses the same subtotal test as ComputeMethodRate, so it is true exactly when
            // this method took the free branch.
            candidate.FreeThresholdApplied = method.Type == ShippingMethodType.FreeOverAmount
                                              && subtotal >= method.FreeOverSubtotal;
            candidate.ZoneId = zone?.Id.ToString();
            candidate.RateSource = method.Type == ShippingMethodType.Carrier
                ? ShippingRateSource.AggregatorApi
                : ShippingRateSource.ZoneRate;
            candidate.IsTaxable = context.Profile?.ShippingTaxable == true;
            // The weight unit comes from the method's first tier, or from the zone when the method
            // has no tiers.
            candidate.WeightUnit = method.WeightTiers.FirstOrDefault()?.Unit ?? zone?.WeightUnit;

            // The strict comparison keeps the earlier method on ties, so input order breaks equal
            // rates.
            if (best == null || candidate.ResolvedRate < best.ResolvedRate)
            {
                best = candidate;
            }
        }

        return best;
    }

    private static decimal? ComputeMethodRate(
        ShippingMethod method,
        ShippingZone? zone,
        decimal subtotal,
        decimal totalWeight,
        TaxShippingContext context,
        TaxRoundingMode roundingMode)
    {
        // Below the threshold, FreeOverAmount charges the zone base rate when a zone matched,
        // otherwise the method's flat rate. With threshold 50, a subtotal of 60 gives 0, and a
        // subtotal of 40 with zone base 6 gives 6.
        if (method.Type == ShippingMethodType.FreeOverAmount)
        {
            if (subtotal >= method.FreeOverSubtotal)
            {
                return 0m;
            }

            if (zone != null)
            {
                return zone.BaseRate;
            }

            return method.FlatRate;
        }

        if (method.Type == ShippingMethodType.Flat)
        {
            return method.FlatRate;
        }

        if (method.Type == ShippingMethodType.ByWeight)
        {
            // Tiers are half-open [MinWeight, MaxWeight), so with tiers 0–5 and 5–10 a weight of 5
            // falls in the second tier. A weight outside every tier yields null.
            var tier = method.WeightTiers
                .OrderBy(t => t.MinWeight)
                .FirstOrDefault(t => totalWeight >= t.MinWeight && totalWeight < t.MaxWeight);
            return tier?.Rate;
        }

        if (method.Type == ShippingMethodType.Zone)
        {
            if (zone == null)
            {
                return null;
            }

            // A free zone costs nothing; otherwise the charge is base plus per-weight, so 4.00 +
            // 1.50 × 2 = 7.00.
            return zone.Free ? 0m : zone.BaseRate + (zone.RatePerWeight * totalWeight);
        }

        if (method.Type == ShippingMethodType.Carrier)
        {
            // Priced from the zone base rate, or from the method's flat rate when no zone matched.
            return zone != null ? zone.BaseRate : method.FlatRate;
        }

        return null;
    }

    // =====================================================================
    // Zone resolution — specificity ranking (BR-16-032)
    // =====================================================================

    private static ShippingZone? ResolveZone(IReadOnlyList<ShippingZone> zones, Address address)
    {
        // Missing address parts become empty strings, so a null postal code matches only an empty
        // prefix and a null state matches only an empty region code.
        var country = address.Country ?? string.Empty;
        var region = address.State ?? string.Empty;
        var postal = address.PostalCode ?? string.Empty;

        // Picks the active zone with the highest positive specificity. The stable ordering gives
        // ties to the earlier zone, and the result is null when nothing scores above zero.
        return zones
            .Where(z => z.IsActive)
            .OrderByDescending(z => ZoneSpecificity(z, country, region, postal))
            .FirstOrDefault(z => ZoneSpecificity(z, country, region, postal) > 0);
    }

    /// <summary>
    /// Higher value = more specific match.
    /// Country-only match = 1, country+region = 2, country+region+postal = 3.
    /// </summary>
    private static int ZoneSpecificity(ShippingZone z, string country, string region, string postal)
    {
        // The country must match, ignoring case, before anything else counts.
        if (!string.Equals(z.CountryCode, country, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        // A postal prefix match scores 3 without checking the region, so prefix "90" matches
        // postal code 90210.
        if (z.PostalCodePrefixes.Count > 0 && z.PostalCodePrefixes.Any(p => postal.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            return 3;
        }

        if (z.RegionCodes.Count > 0 && z.RegionCodes.Any(r => string.Equals(r, region, StringComparison.OrdinalIgnoreCase)))
        {
            return 2;
        }

        // A zone with no region list covers the whole country. A zone whose regions did not match
        // scores 0 even when its country matches.
        if (z.RegionCodes.Count == 0)
        {
            return 1;
        }

        return 0;
    }

    // =====================================================================
    // Tax rate lookup from effective-dated TaxRate records
    // =====================================================================

    private static TaxClass ResolveEffectiveClass(TaxClass taxClass)
    {
        // Shared by line tax and shipping tax, so both map ServiceLabor to Standard the same way.
        return taxClass switch
        {
            TaxClass.ServiceLabor => TaxClass.Standard,
            _ => taxClass
        };
    }

    private static decimal ResolveRate(
        IReadOnlyList<TaxRate> rates,
        TaxJurisdictionSnapshot jurisdiction,
        TaxClass taxClass,
        DateTime asOf)
    {
        // A candidate must be active, have the exact class and the same country, and be valid at
        // asOf. Both EffectiveFrom and EffectiveTo are inclusive bounds.
        var candidates = rates.Where(r =>
            r.IsActive
            && r.TaxClass == taxClass
            && string.Equals(r.CountryCode, jurisdiction.CountryCode, StringComparison.OrdinalIgnoreCase)
            && r.EffectiveFrom <= asOf
            && (r.EffectiveTo == null || r.EffectiveTo >= asOf)
        ).ToList();

        if (candidates.Count == 0)
        {
            return 0m;
        }

        TaxRate? best = null;
        int bestSpecificity = -1;

        foreach (var candidate in candidates)
        {
            int specificity = 0;

            // Only country-wide rates or rates for the address's region are scored, and rates for
            // another region are ignored. A region match adds 2 and a postal match adds 1, so
            // region plus postal gives 3 and a country-wide rate with a postal match gives 1.
            if (string.IsNullOrEmpty(candidate.RegionCode) || string.Equals(candidate.RegionCode, jurisdiction.RegionCode, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(candidate.RegionCode))
                {
                    specificity += 2;
                }

                // A postal pattern that does not match does not exclude the rate; it only adds no
                // score.
                if (!string.IsNullOrEmpty(candidate.PostalCodePattern) && jurisdiction.PostalCode != null
                    && MatchesPostalPattern(candidate.PostalCodePattern, jurisdiction.PostalCode))
                {
                    specificity += 1;
                }

                // The strict comparison keeps the first candidate among equal scores, so list
                // order decides ties.
                if (specificity > bestSpecificity)
                {
                    bestSpecificity = specificity;
                    best = candidate;
                }
            }
        }

        // Zero when every candidate belongs to another region.
        return best?.Rate ?? 0m;
    }

    private static bool MatchesPostalPattern(string pattern, string postalCode)
    {
        try
        {
            // The pattern is an unanchored regular expression, so it matches anywhere in the
            // postal code unless the pattern anchors itself.
            return System.Text.RegularExpressions.Regex.IsMatch(postalCode, pattern);
        }
        catch (ArgumentException)
        {
            // An invalid pattern counts as no match instead of failing the computation.
            return false;
        }
    }

    private static decimal Round(decimal value, TaxRoundingMode mode)
    {
        // For example, 2.345 becomes 2.34 with BankersRounding and 2.35 with any other mode.
        return mode switch
        {
            TaxRoundingMode.BankersRounding => Math.Round(value, CurrencyDecimals, MidpointRounding.ToEven),
            _ => Math.Round(value, CurrencyDecimals, MidpointRounding.AwayFromZero)
        };
    }
}
