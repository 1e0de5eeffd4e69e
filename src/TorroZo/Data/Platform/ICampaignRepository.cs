using TorroZo.Biz.Campaigns;

namespace TorroZo.Data.Platform;

/// <summary>Campaigns by string id; a search matches the name or description, type and status ignore case.</summary>
public interface ICampaignRepository
{
    Task<Campaign?> GetByIdAsync(string id);
    Task<List<Campaign>> ListAsync(int page, int pageSize, string? search, string? type, string? status);
    Task<Campaign> CreateAsync(Campaign campaign);
    Task<bool> UpdateAsync(Campaign campaign);
    Task<bool> DeleteAsync(string id);
}
