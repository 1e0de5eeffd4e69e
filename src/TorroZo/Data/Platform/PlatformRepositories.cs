using TorroZo.Biz.Categories;
using TorroZo.Biz.Customers;
using TorroZo.Biz.Roles;
using TorroZo.Biz.Settings;
using TorroZo.Biz.Users;

namespace TorroZo.Data.Platform;

/// <summary>Tenants; a search matches the name or domain.</summary>
public interface ITenantRepository
{
    Task<TorroZo.Biz.Tenant.Tenant?> GetByIdAsync(string id);
    Task<List<TorroZo.Biz.Tenant.Tenant>> ListAsync(int page, int pageSize, string? search);
    Task<TorroZo.Biz.Tenant.Tenant> CreateAsync(TorroZo.Biz.Tenant.Tenant tenant);
    Task<bool> UpdateAsync(TorroZo.Biz.Tenant.Tenant tenant);
    Task<bool> DeleteAsync(string id);
}

public class TenantRepository(PlatformDb db) : PlatformRepository<TorroZo.Biz.Tenant.Tenant>(db), ITenantRepository
{
    public Task<List<TorroZo.Biz.Tenant.Tenant>> ListAsync(int page, int pageSize, string? search)
        => PageAsync(page, pageSize, t => Matches(search, t.Name, t.Domain));
}

/// <summary>Settings, unique by key.</summary>
public interface ISettingRepository
{
    Task<Setting?> GetByIdAsync(string id);
    Task<Setting?> GetByKeyAsync(string key);
    Task<List<Setting>> ListAsync(int page, int pageSize, string? category);
    /// <summary>Stores the setting under the key, replacing the one already there.</summary>
    Task<Setting> UpsertAsync(string key, Setting setting);
    Task<bool> DeleteAsync(string id);
}

public class SettingRepository(PlatformDb db) : PlatformRepository<Setting>(db), ISettingRepository
{
    public Task<Setting?> GetByKeyAsync(string key) => Db.GetQuery<Setting>().Where(s => s.Key == key).FetchAsync();

    public Task<List<Setting>> ListAsync(int page, int pageSize, string? category)
        => PageAsync(page, pageSize, s => category == null || s.Category == category);

    public async Task<Setting> UpsertAsync(string key, Setting setting)
    {
        setting.Key = key;
        var existing = await GetByKeyAsync(key);
        if (existing == null)
            return await CreateAsync(setting);
        setting.Id = existing.Id;
        await UpdateAsync(setting);
        return setting;
    }
}

/// <summary>Roles; a search matches the name.</summary>
public interface IRoleRepository
{
    Task<Role?> GetByIdAsync(string id);
    Task<Role?> GetByNameAsync(string name);
    Task<List<Role>> ListAsync(int page, int pageSize, string? search);
    Task<Role> CreateAsync(Role role);
    Task<bool> UpdateAsync(Role role);
    Task<bool> DeleteAsync(string id);
}

public class RoleRepository(PlatformDb db) : PlatformRepository<Role>(db), IRoleRepository
{
    public Task<Role?> GetByNameAsync(string name) => Db.GetQuery<Role>().Where(r => r.Name == name).FetchAsync();

    public Task<List<Role>> ListAsync(int page, int pageSize, string? search)
        => PageAsync(page, pageSize, r => Matches(search, r.Name));
}

/// <summary>Users; a search matches the username or email.</summary>
public interface IUserRepository
{
    Task<User?> GetByIdAsync(string id);
    Task<User?> GetByUsernameAsync(string username);
    Task<User?> GetByEmailAsync(string email);
    Task<List<User>> ListAsync(int page, int pageSize, string? search);
    Task<User> CreateAsync(User user);
    Task<bool> UpdateAsync(User user);
    Task<bool> DeleteAsync(string id);
}

public class UserRepository(PlatformDb db) : PlatformRepository<User>(db), IUserRepository
{
    public Task<User?> GetByUsernameAsync(string username)
        => Db.GetQuery<User>().Where(u => u.Username == username).FetchAsync();

    public Task<User?> GetByEmailAsync(string email) => Db.GetQuery<User>().Where(u => u.Email == email).FetchAsync();

    public Task<List<User>> ListAsync(int page, int pageSize, string? search)
        => PageAsync(page, pageSize, u => Matches(search, u.Username, u.Email));
}

/// <summary>Categories; a search matches the name.</summary>
public interface ICategoryRepository
{
    Task<Category?> GetByIdAsync(string id);
    Task<List<Category>> ListAsync(int page, int pageSize, string? search);
    Task<Category> CreateAsync(Category category);
    Task<bool> UpdateAsync(Category category);
    Task<bool> DeleteAsync(string id);
    Task<int> CountAsync(string? search);
}

public class CategoryRepository(PlatformDb db) : PlatformRepository<Category>(db), ICategoryRepository
{
    public Task<List<Category>> ListAsync(int page, int pageSize, string? search)
        => PageAsync(page, pageSize, c => Matches(search, c.Name));

    public async Task<int> CountAsync(string? search)
        => (int)await Db.GetQuery<Category>().Where(c => Matches(search, c.Name)).CountAsync();
}

/// <summary>Customers, found by their exact email.</summary>
public interface ICustomerRepository
{
    Task<Customer?> GetByIdAsync(string id);
    Task<Customer?> GetByEmailAsync(string email);
    Task<List<Customer>> ListAsync(int page, int pageSize, string? search);
}

public class CustomerRepository(PlatformDb db) : PlatformRepository<Customer>(db), ICustomerRepository
{
    public Task<Customer?> GetByEmailAsync(string email)
        => Db.GetQuery<Customer>().Where(c => c.Email == email).FetchAsync();

    public Task<Customer?> GetByIdAsync(DbObjectId id) => GetByIdAsync(id.ToString());

    public Task<List<Customer>> ListAsync(int page, int pageSize, string? search)
        => PageAsync(page, pageSize, c => Matches(search, c.Email, c.FirstName, c.LastName));

    public Task<bool> DeleteAsync(DbObjectId id) => DeleteAsync(id.ToString());
}
