using TorroZo.Biz.Merchants;

namespace TorroZo.Data.Platform;

/// <summary>Merchants; a search matches the business name or email, an email lookup ignores case.</summary>
public interface IMerchantRepository
{
    Task<Merchant?> GetByIdAsync(string id);
    Task<Merchant?> GetByEmailAsync(string email);
    Task<List<Merchant>> ListAsync(int page, int pageSize, string? search, MerchantStatus? status);
    Task<Merchant> CreateAsync(Merchant merchant);
    Task<bool> UpdateAsync(Merchant merchant);
    Task<bool> DeleteAsync(string id);

    /// <summary>The tenant (region) that owns the merchant, whoever asks; null when there is no such merchant.</summary>
    Task<string?> GetOwningRegionAsync(string merchantId);
}
