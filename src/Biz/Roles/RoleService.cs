/*
 * Passes role reads, paged listing, creates, updates and deletes straight to the injected role
 * repository, one call per method. No argument is checked, cached or changed on the way. Paging
 * defaults to page 1 with 20 per page and no search term, and any limits on those values are
 * whatever the repository applies.
 */
using TorroZo.Data.Platform;
using TorroZo.Biz.Roles;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorroZo.Services.Platform.Biz.Roles;

public class RoleService : IScopedService
{
    private IRoleRepository _repository;
    public RoleService(IRoleRepository repository) { _repository = repository; }

    public async Task<Role> GetByIdAsync(string id) => await _repository.GetByIdAsync(id);
    public async Task<Role> GetByNameAsync(string name) => await _repository.GetByNameAsync(name);
    public async Task<List<Role>> ListAsync(int page = 1, int pageSize = 20, string search = null) => await _repository.ListAsync(page, pageSize, search);
    public async Task<Role> CreateAsync(Role role) => await _repository.CreateAsync(role);
    public async Task<bool> UpdateAsync(Role role) => await _repository.UpdateAsync(role);
    public async Task<bool> DeleteAsync(string id) => await _repository.DeleteAsync(id);
}
