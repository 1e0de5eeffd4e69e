/*
 * Validates merchant-to-shipping-provider records before handing them to the injected repository,
 * and derives list views and a shipping cost from repository listings. Create and update both
 * reject a custom rate at or below zero. Create also requires merchant and provider names, and
 * refuses a record whose provider name matches, ignoring case, one already listed for the
 * merchant. The listing helpers ask the repository for page 1 with int.MaxValue as page size, so
 * the whole filtered set comes back in one call. CalculateShippingCost reuses that listing to find
 * the matching record before multiplying.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Biz.OmniChannel;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.OmniChannel;

/// <summary>
/// Service layer for MerchantShippingProvider - wraps repository with business logic.
/// </summary>
public class MerchantShippingProviderService : IOEliteService
{
    /// <summary>
    /// This is the only dependency, and every method forwards to it, so the service keeps no state
    /// of its own between calls.
    /// </summary>
    private readonly IMerchantShippingProviderRepository _repository;
    
    public MerchantShippingProviderService(
        IMerchantShippingProviderRepository repository,
        ILogger<MerchantShippingProviderService> logger)
    {
        _repository = repository;
    }

    /// <summary>Get merchant shipping provider by ID.</summary>
    public async Task<MerchantShippingProvider?> GetByIdAsync(string id)
    {
        return await _repository.GetByIdAsync(id);
    }

    /// <summary>List merchant shipping providers with filtering and pagination.</summary>
    public async Task<List<MerchantShippingProvider>> ListAsync(
        int page = 1,
        int pageSize = 20,
        string? merchantId = null,
        bool? isActive = null)
    {
        return await _repository.ListAsync(page, pageSize, merchantId, isActive);
    }

    /// <summary>Create a new merchant shipping provider relationship.</summary>
    public async Task<MerchantShippingProvider?> CreateAsync(MerchantShippingProvider msp)
    {
        // The name checks run before the duplicate lookup, so blank input fails without any
        // repository call.
        if (string.IsNullOrWhiteSpace(msp.MerchantName))
            throw new ArgumentException("Merchant name is required");

        if (string.IsNullOrWhiteSpace(msp.ProviderName))
            throw new ArgumentException("Provider name is required");

        // Zero and negative rates are both rejected; a rate of 0.01 passes.
        if (msp.CustomRate <= 0)
            throw new ArgumentException("Custom rate must be greater than zero");

        // Check if merchant already has this provider
        var existing = (await _repository.ListAsync(1, int.MaxValue, merchantId: msp.MerchantName))
            .FirstOrDefault(m => m.ProviderName.Equals(msp.ProviderName, StringComparison.OrdinalIgnoreCase));
        // Provider names are compared with OrdinalIgnoreCase, so 'FastShip' and 'fastship' count
        // as the same provider, and the create throws InvalidOperationException instead of
        // reaching the repository.
        if (existing != null)
            throw new InvalidOperationException(
                $"Merchant '{msp.MerchantName}' already has a relationship with provider '{msp.ProviderName}'");

        return await _repository.CreateAsync(msp);
    }

    /// <summary>Update merchant shipping provider relationship.</summary>
    public async Task<bool> UpdateAsync(MerchantShippingProvider msp)
    {
        if (string.IsNullOrWhiteSpace(msp.Id))
            throw new ArgumentException("Merchant shipping provider ID is required");

        // Update checks only the ID and the rate; names and duplicates are not re-examined on this
        // path.
        if (msp.CustomRate <= 0)
            throw new ArgumentException("Custom rate must be greater than zero");

        return await _repository.UpdateAsync(msp);
    }

    /// <summary>Delete merchant shipping provider relationship.</summary>
    public async Task<bool> DeleteAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Merchant shipping provider ID is required");

        return await _repository.DeleteAsync(id);
    }

    /// <summary>Get all shipping providers for a specific merchant.</summary>
    public async Task<List<MerchantShippingProvider>> GetByMerchant(string merchantId)
    {
        // A blank ID throws here instead of being passed on as the merchant filter.
        if (string.IsNullOrWhiteSpace(merchantId))
            throw new ArgumentException("Merchant ID is required");

        return await _repository.ListAsync(1, int.MaxValue, merchantId: merchantId);
    }

    /// <summary>Get all active relationships.</summary>
    public async Task<List<MerchantShippingProvider>> GetActiveRelationships()
    {
        // Page 1 with an int.MaxValue page size returns every active record in a single repository
        // call.
        return await _repository.ListAsync(1, int.MaxValue, isActive: true);
    }

    /// <summary>Calculate shipping cost based on weight and custom rate.</summary>
    public async Task<decimal> CalculateShippingCost(string merchantId, string providerName, decimal orderWeight)
    {
        // Unlike GetByMerchant, the arguments are not checked first; any lookup that finds no
        // record ends in the ArgumentException below.
        var relationships = await _repository.ListAsync(1, int.MaxValue, merchantId: merchantId);
        // If several records for the merchant share the provider name, FirstOrDefault takes
        // whichever one the repository lists first.
        var relationship = relationships.FirstOrDefault(m => 
            m.ProviderName.Equals(providerName, StringComparison.OrdinalIgnoreCase));

        if (relationship == null)
            throw new ArgumentException($"No shipping relationship found for merchant '{merchantId}' and provider '{providerName}'");

        // Cost is linear in weight with no base fee or rounding: a CustomRate of 2.50 and an
        // orderWeight of 4 give 10.00, and a weight of 0 gives 0.
        return relationship.CustomRate * orderWeight;
    }
}
