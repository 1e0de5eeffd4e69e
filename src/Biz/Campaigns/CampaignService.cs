/*
 * Passes campaign lookups, paged listing, create, update and delete calls straight to the
 * repository. Its only own logic is UpdateStatusAsync, which turns a status name into the enum
 * before saving.
 */
using TorroZo.Biz.Campaigns;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Campaigns;

public class CampaignService : IScopedService, IOEliteService
{
    private readonly ICampaignRepository _repository;

    public CampaignService(ICampaignRepository repository)
    {
        _repository = repository;
    }

    public async Task<Campaign?> GetByIdAsync(string id)
    {
        return await _repository.GetByIdAsync(id);
    }

    public async Task<List<Campaign>> ListAsync(int page = 1, int pageSize = 20, string? search = null, string? type = null, string? status = null)
    {
        return await _repository.ListAsync(page, pageSize, search, type, status);
    }

    public async Task<Campaign?> CreateAsync(Campaign campaign)
    {
        return await _repository.CreateAsync(campaign);
    }

    public async Task<bool> UpdateAsync(Campaign campaign)
    {
        return await _repository.UpdateAsync(campaign);
    }

    public async Task<bool> DeleteAsync(string id)
    {
        return await _repository.DeleteAsync(id);
    }

    /// <summary>
    /// Returns false when the campaign is missing, when the text names no defined status, or when
    /// the repository update fails.
    /// </summary>
    public async Task<bool> UpdateStatusAsync(string id, string newStatus)
    {
        var campaign = await _repository.GetByIdAsync(id);
        if (campaign == null) return false;

        // Parsing ignores case. IsDefined is needed because TryParse also accepts numeric text
        // such as "99", which maps to no named member.
        if (Enum.TryParse<Campaign.CampaignStatus>(newStatus, true, out var parsedStatus) && Enum.IsDefined(parsedStatus))
        {
            campaign.Status = parsedStatus;
            return await _repository.UpdateAsync(campaign);
        }

        return false;
    }
}
