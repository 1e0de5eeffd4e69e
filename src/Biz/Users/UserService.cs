/*
 * Passes user lookups, paged listing, updates and deletes to the user repository. On create, the
 * incoming PasswordHash field is treated as a plain password and replaced with a salted PBKDF2
 * string from PasswordHasher before the user is saved.
 */
using TorroZo.Data.Platform;
using System.Security.Cryptography;
using System.Text;

namespace TorroZo.Services.Platform.Biz.Users;

public class UserService : IScopedService
{
    private IUserRepository _repository;
    public UserService(IUserRepository repository) { _repository = repository; }

    public async Task<TorroZo.Biz.Users.User> GetByIdAsync(string id) => await _repository.GetByIdAsync(id);
    public async Task<TorroZo.Biz.Users.User> GetByUsernameAsync(string username) => await _repository.GetByUsernameAsync(username);
    public async Task<TorroZo.Biz.Users.User> GetByEmailAsync(string email) => await _repository.GetByEmailAsync(email);
    public async Task<List<TorroZo.Biz.Users.User>> ListAsync(int page = 1, int pageSize = 20, string search = null) => await _repository.ListAsync(page, pageSize, search);
    /// <summary>
    /// Create expects PasswordHash to hold the plain password; UpdateAsync does no hashing, so any
    /// value set there is stored exactly as given.
    /// </summary>
    public async Task<TorroZo.Biz.Users.User> CreateAsync(TorroZo.Biz.Users.User user) { user.PasswordHash = HashPassword(user.PasswordHash); return await _repository.CreateAsync(user); }
    public async Task<bool> UpdateAsync(TorroZo.Biz.Users.User user) => await _repository.UpdateAsync(user);
    public async Task<bool> DeleteAsync(string id) => await _repository.DeleteAsync(id);

    /// <summary>
    /// PasswordHasher has no instance state, so a fresh instance per call gives the same kind of
    /// result as a shared one: Base64 salt and key joined by ':'.
    /// </summary>
    private static string HashPassword(string password)
    {
        return new PasswordHasher().HashPassword(password);
    }
}
