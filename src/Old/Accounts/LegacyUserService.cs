using Microsoft.AspNetCore.Identity;
using TorroZo.Common.Platform.Old.Accounts;
using TorroZo.Data.Platform.Old.Accounts;

namespace TorroZo.Services.Platform.Old.Accounts;

/// <summary>
/// Read-only lookups over the old user store, plus password checks against its stored hashes.
/// </summary>
public class LegacyUserService : IOEliteService
{
    private readonly LegacyUserRepository _legacyUserRepository;
    private readonly PasswordHasher<LegacyUser> _passwordHasher;

    public LegacyUserService(LegacyUserRepository legacyUserRepository)
    {
        _legacyUserRepository = legacyUserRepository;
        // PasswordHasher is created here rather than injected, so it uses the default Identity
        // hashing options regardless of app configuration.
        _passwordHasher = new PasswordHasher<LegacyUser>();
    }

    public async Task<LegacyUser?> GetLegacyUserByEmailAsync(string email)
    {
        return await _legacyUserRepository.GetLegacyUserByEmailAsync(email);
    }

    public async Task<LegacyUser?> GetLegacyUserByUsernameAsync(string username)
    {
        return await _legacyUserRepository.GetLegacyUserByUsernameAsync(username);
    }

    public async Task<LegacyUser?> GetLegacyUserByEmailOrUsernameAsync(string emailOrUsername)
    {
        return await _legacyUserRepository.GetLegacyUserByEmailOrUsernameAsync(emailOrUsername);
    }

    /// <summary>
    /// Validates a password against the legacy user's password hash
    /// </summary>
    /// <param name="legacyUser">The legacy user</param>
    /// <param name="password">The plain text password to validate</param>
    /// <returns>True if the password is valid, false otherwise</returns>
    public bool ValidatePassword(LegacyUser legacyUser, string password)
    {
        // A missing hash or an empty password fails early, so accounts without a stored hash can
        // never sign in through this path.
        if (legacyUser?.PasswordHash == null || string.IsNullOrEmpty(password))
            return false;

        var result = _passwordHasher.VerifyHashedPassword(legacyUser, legacyUser.PasswordHash, password);
        // SuccessRehashNeeded also counts as a match: the password is right but the hash uses
        // older settings. The hash is not upgraded here, so the stored value stays as it was.
        return result == PasswordVerificationResult.Success || result == PasswordVerificationResult.SuccessRehashNeeded;
    }

    /// <summary>
    /// Authenticates a legacy user with email/username and password
    /// </summary>
    /// <param name="emailOrUsername">The email or username</param>
    /// <param name="password">The password</param>
    /// <returns>The authenticated legacy user or null if authentication fails</returns>
    public async Task<LegacyUser?> AuthenticateLegacyUserAsync(string emailOrUsername, string password)
    {
        var legacyUser = await GetLegacyUserByEmailOrUsernameAsync(emailOrUsername);
        if (legacyUser == null)
            return null;

        // An unknown account and a wrong password both yield null, so callers cannot tell which
        // check failed.
        return ValidatePassword(legacyUser, password) ? legacyUser : null;
    }
}
