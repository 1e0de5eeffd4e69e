#nullable enable

using TorroZo.Biz.OmniChannel;
using TorroZo.Data.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.Biz.OmniChannel;

/// <summary>
/// Service for managing shipping providers and delivery options
/// </summary>
public class ShippingProviderService : IOEliteService
{
    /// <summary>
    /// Every operation delegates to this repository; the service adds name, country and duplicate
    /// checks.
    /// </summary>
    private readonly IShippingProviderRepository _repository;

    /// <summary>
    /// Initializes a new instance of the ShippingProviderService class
    /// </summary>
    public ShippingProviderService(
        IShippingProviderRepository repository,
        ILogger<ShippingProviderService> logger)
    {
        _repository = repository;
    }

    /// <summary>
    /// Gets a shipping provider by unique identifier
    /// </summary>
    public async Task<ShippingProvider?> GetByIdAsync(string id)
    {
        return await _repository.GetByIdAsync(id);
    }

    /// <summary>
    /// Lists shipping providers with optional filtering
    /// </summary>
    public async Task<List<ShippingProvider>> ListAsync(
        int page = 1,
        int pageSize = 20,
        bool? isActive = null,
        string? country = null)
    {
        return await _repository.ListAsync(page, pageSize, isActive, country);
    }

    /// <summary>
    /// Creates a new shipping provider
    /// </summary>
    public async Task<ShippingProvider> CreateAsync(ShippingProvider provider)
    {
        if (string.IsNullOrWhiteSpace(provider.Name))
        {
            throw new ArgumentException("Provider name is required");
        }

        // A provider must list at least one country, because cost calculation refuses any
        // destination not in this list.
        if (provider.SupportedCountries == null || !provider.SupportedCountries.Any())
        {
            throw new ArgumentException("At least one supported country is required");
        }

        // Provider names must be unique ignoring case, so "Acme" and "ACME" count as the same
        // name. All providers are loaded to check this, and the check is not atomic with the
        // insert.
        var existing = await _repository.ListAsync(1, int.MaxValue);
        if (existing.FirstOrDefault(p => p.Name.Equals(provider.Name, StringComparison.OrdinalIgnoreCase)) != null)
        {
            throw new InvalidOperationException($"Shipping provider with name '{provider.Name}' already exists");
        }

        return await _repository.CreateAsync(provider);
    }

    /// <summary>
    /// Updates an existing shipping provider
    /// </summary>
    public async Task<bool> UpdateAsync(ShippingProvider provider)
    {
        if (string.IsNullOrWhiteSpace(provider.Id))
        {
            throw new ArgumentException("Provider ID is required");
        }

        // Update enforces the same country rule as create but does not re-check name uniqueness.
        if (provider.SupportedCountries == null || !provider.SupportedCountries.Any())
        {
            throw new ArgumentException("At least one supported country is required");
        }

        return await _repository.UpdateAsync(provider);
    }

    /// <summary>
    /// Deletes a shipping provider
    /// </summary>
    public async Task<bool> DeleteAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new ArgumentException("Provider ID is required");
        }

        return await _repository.DeleteAsync(id);
    }

    /// <summary>
    /// Gets active shipping providers
    /// </summary>
    public async Task<List<ShippingProvider>> GetActiveProviders()
    {
        // Requests one page large enough to hold every active provider.
        return await _repository.ListAsync(1, int.MaxValue, isActive: true);
    }

    /// <summary>
    /// Gets shipping providers available for a specific country
    /// </summary>
    public async Task<List<ShippingProvider>> GetProvidersByCountry(string countryCode)
    {
        if (string.IsNullOrWhiteSpace(countryCode))
        {
            throw new ArgumentException("Country code is required");
        }

        return await _repository.GetByCountryAsync(countryCode);
    }

    /// <summary>
    /// Calculates shipping cost for a provider
    /// </summary>
    public async Task<decimal> CalculateShippingCost(string providerId, decimal orderWeight, string destinationCountry)
    {
        // An unknown provider id raises ArgumentException rather than returning null.
        var provider = await GetByIdAsync(providerId);
        if (provider == null)
        {
            throw new ArgumentException($"Provider with ID '{providerId}' not found");
        }

        // The country match uses the collection's default comparison, so code case must agree with
        // the stored values.
        if (!provider.SupportedCountries.Contains(destinationCountry))
        {
            throw new InvalidOperationException($"Provider does not ship to {destinationCountry}");
        }

        // Flat rate plus a per-kilogram rate; for example, base 5.00 and 2.50 per kg at 3 kg gives
        // 5.00 + 7.50 = 12.50. Weight is not validated, so a negative weight lowers the cost.
        return provider.BaseRate + (orderWeight * provider.RatePerKg);
    }
}
