/*
 * Forwards category lookup, paged listing, create, update, delete and count calls unchanged to the
 * category repository, adding no validation or caching.
 */
using TorroZo.Biz.Categories;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Biz.Categories;

public class CategoryService : IScopedService, IOEliteService
{
    private readonly ICategoryRepository _repository;

    public CategoryService(ICategoryRepository repository)
    {
        _repository = repository;
    }

    public async Task<Category?> GetByIdAsync(string id)
    {
        return await _repository.GetByIdAsync(id);
    }

    /// <summary>
    /// page and pageSize reach the repository without clamping.
    /// </summary>
    public async Task<List<Category>> ListAsync(int page = 1, int pageSize = 20, string? search = null)
    {
        return await _repository.ListAsync(page, pageSize, search);
    }

    public async Task<Category?> CreateAsync(Category category)
    {
        return await _repository.CreateAsync(category);
    }

    public async Task<bool> UpdateAsync(Category category)
    {
        return await _repository.UpdateAsync(category);
    }

    public async Task<bool> DeleteAsync(string id)
    {
        return await _repository.DeleteAsync(id);
    }

    public async Task<int> CountAsync(string? search = null)
    {
        return await _repository.CountAsync(search);
    }
}
