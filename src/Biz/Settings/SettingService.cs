/*
 * Forwards setting lookups, paged listing and deletes to the setting repository, and maps both
 * create and update onto its upsert keyed by the setting's key.
 */
using TorroZo.Data.Platform;
using TorroZo.Biz.Settings;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorroZo.Services.Platform.Biz.Settings;

public class SettingService : IScopedService
{
    private ISettingRepository _repository;
    public SettingService(ISettingRepository repository) { _repository = repository; }

    public async Task<Setting> GetByIdAsync(string id) => await _repository.GetByIdAsync(id);
    public async Task<Setting> GetByKeyAsync(string key) => await _repository.GetByKeyAsync(key);
    public async Task<List<Setting>> ListAsync(int page = 1, int pageSize = 20, string category = null) => await _repository.ListAsync(page, pageSize, category);
    /// <summary>
    /// Create is an upsert, so creating a key that already exists overwrites the stored setting
    /// rather than failing.
    /// </summary>
    public async Task<Setting> CreateAsync(Setting setting) => await _repository.UpsertAsync(setting.Key, setting);
    /// <summary>
    /// The key argument is written onto the setting before the upsert, so the stored key always
    /// matches the one in the call even when the body carried another.
    /// </summary>
    public async Task<Setting> UpdateByKeyAsync(string key, Setting setting) { setting.Key = key; return await _repository.UpsertAsync(key, setting); }
    public async Task<bool> DeleteAsync(string id) => await _repository.DeleteAsync(id);
}
