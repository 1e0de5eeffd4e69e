using TorroZo.Biz.Merchants;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Merchants;

/// <summary>
/// Merchant service for business logic operations
/// </summary>
public class MerchantService : IScopedService, IOEliteService
{
    /// <summary>
    /// All operations pass straight to this repository with no validation, so null handling and
    /// duplicate emails depend on the repository.
    /// </summary>
    private readonly IMerchantRepository _repository;

    /// <summary>
    /// Initializes a new instance of MerchantService
    /// </summary>
    /// <param name="repository">The merchant repository</param>
    public MerchantService(IMerchantRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Gets a merchant by its unique identifier
    /// </summary>
    /// <param name="id">The merchant ID</param>
    /// <returns>The merchant or null if not found</returns>
    public async Task<Merchant?> GetByIdAsync(string id)
    {
        // Returns null when no merchant has this id.
        return await _repository.GetByIdAsync(id);
    }

    /// <summary>
    /// Gets a merchant by email
    /// </summary>
    /// <param name="email">The merchant email</param>
    /// <returns>The merchant or null if not found</returns>
    public async Task<Merchant?> GetByEmailAsync(string email)
    {
        // Returns null when no merchant has this email; any case rules for the match come from the
        // repository.
        return await _repository.GetByEmailAsync(email);
    }

    /// <summary>
    /// Lists merchants with pagination
    /// </summary>
    /// <param name="page">Page number (1-based)</param>
    /// <param name="pageSize">Number of items per page</param>
    /// <param name="search">Optional search term for business name or email</param>
    /// <param name="status">Optional status filter</param>
    /// <returns>List of merchants</returns>
    public async Task<List<Merchant>> ListAsync(
        int page = 1,
        int pageSize = 20,
        string? search = null,
        MerchantStatus? status = null)
    {
        // Page numbers start at 1, as the parameter documentation states.
        return await _repository.ListAsync(page, pageSize, search, status);
    }

    /// <summary>
    /// Creates a new merchant
    /// </summary>
    /// <param name="merchant">The merchant to create</param>
    /// <returns>The created merchant</returns>
    public async Task<Merchant> CreateAsync(Merchant merchant)
    {
        // The merchant is passed through unchecked, so required fields and unique email are the
        // repository's concern.
        return await _repository.CreateAsync(merchant);
    }

    /// <summary>
    /// Updates an existing merchant
    /// </summary>
    /// <param name="merchant">The merchant to update</param>
    /// <returns>True if updated successfully</returns>
    public async Task<bool> UpdateAsync(Merchant merchant)
    {
        // False means no merchant was updated, as the return documentation states.
        return await _repository.UpdateAsync(merchant);
    }

    /// <summary>
    /// Deletes a merchant
    /// </summary>
    /// <param name="id">The merchant ID to delete</param>
    /// <returns>True if deleted successfully</returns>
    public async Task<bool> DeleteAsync(string id)
    {
        return await _repository.DeleteAsync(id);
    }
}
