/*
 * Holds the injected shipping providers as a fixed list and looks them up by destination country
 * or by carrier code. The list is built once in the constructor, so every lookup sees the same
 * providers in registration order.
 */
using TorroZo.Biz.Shipping;

namespace TorroZo.Services.Platform.Biz.Shipping;

/// <summary>
/// Indexes registered carrier integrations by supported destination country.
/// Part of the platform-layer carrier integration surface (BR-16-001, BR-16-002, BR-16-030).
/// </summary>
public class CarrierProviderRegistry : IScopedService
{
    private readonly IReadOnlyList<IShippingProvider> _providers;

    public CarrierProviderRegistry(IEnumerable<IShippingProvider> providers)
    {
        // A null provider sequence is rejected, but an empty one is accepted.
        _providers = providers?.ToList() ?? throw new ArgumentNullException(nameof(providers));
    }

    public IReadOnlyList<IShippingProvider> Registered => _providers;

    /// <summary>
    /// Return carrier providers that declare support for the given destination country.
    /// An empty list signals a data-configuration fault, never a valid runtime outcome
    /// (BR-16-030).
    /// </summary>
    public IReadOnlyList<IShippingProvider> Resolve(string destinationCountry)
    {
        if (string.IsNullOrWhiteSpace(destinationCountry))
        {
            throw new ArgumentException("Destination country is required", nameof(destinationCountry));
        }

        // Trimming removes surrounding spaces such as in " us "; the match itself ignores case.
        var code = destinationCountry.Trim().ToUpperInvariant();
        // The result keeps providers in registration order.
        return _providers
            .Where(p => p.SupportedCountries.Any(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    public IShippingProvider? GetByCarrierCode(string carrierCode)
    {
        if (string.IsNullOrWhiteSpace(carrierCode))
        {
            // A blank code returns null instead of throwing, unlike Resolve.
            return null;
        }

        var code = carrierCode.Trim().ToLowerInvariant();
        // If several providers share a code, the first registered one wins.
        return _providers.FirstOrDefault(
            p => string.Equals(p.CarrierCode, code, StringComparison.OrdinalIgnoreCase));
    }
}
