/*
 * Finds users in the old store by email or by user name, comparing ordinally and ignoring case.
 */
using TorroZo.Common.Platform.Old.Accounts;

namespace TorroZo.Data.Platform.Old.Accounts;

/// <summary>The old user store; email and user name match in any case.</summary>
public class LegacyUserRepository(PlatformDb db) : PlatformRepository<LegacyUser>(db)
{
    public Task<LegacyUser?> GetLegacyUserByEmailAsync(string email)
        => Db.GetQuery<LegacyUser>().Where(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)).FetchAsync();

    public Task<LegacyUser?> GetLegacyUserByUsernameAsync(string username)
        => Db.GetQuery<LegacyUser>().Where(u => string.Equals(u.UserName, username, StringComparison.OrdinalIgnoreCase)).FetchAsync();

    /// <summary>
    /// Tries the value as an email first and falls back to user name only when no email matches, so
    /// an email match wins over a user whose name equals the same string.
    /// </summary>
    public async Task<LegacyUser?> GetLegacyUserByEmailOrUsernameAsync(string emailOrUsername)
        => await GetLegacyUserByEmailAsync(emailOrUsername) ?? await GetLegacyUserByUsernameAsync(emailOrUsername);
}
