/*
 * Looks up sign-in credentials by contact or by a stored token, and keeps the lockout counters:
 * each failed sign-in raises the count and locks the account for thirty minutes once the count
 * reaches five, and a success resets the counters and counts the login. All three updates go
 * through one helper, which loads the record by id, applies the change, stamps the modification
 * time and saves it, and reports false when the id is unknown.
 */
using TorroZo.Common.Platform.Accounts;

namespace TorroZo.Data.Platform.Accounts;

public class AuthCredentialsRepository(PlatformDb db) : PlatformRepository<AuthCredentials>(db)
{
    /// <summary>Failed sign-ins in a row that lock the account, and for how long.</summary>
    public const int MaxFailedAccessAttempts = 5;
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(30);

    public Task<AuthCredentials?> GetByContactIdAsync(DbObjectId contactId)
        => Db.GetQuery<AuthCredentials>().Where(c => c.ContactId == contactId).FetchAsync();

    public Task<AuthCredentials?> GetByRefreshTokenAsync(string refreshToken)
        => Db.GetQuery<AuthCredentials>().Where(c => c.RefreshToken == refreshToken).FetchAsync();

    public Task<AuthCredentials?> GetByEmailVerificationTokenAsync(string tokenHash)
        => Db.GetQuery<AuthCredentials>().Where(c => c.EmailVerificationToken == tokenHash).FetchAsync();

    public Task<AuthCredentials?> GetByPasswordResetTokenAsync(string tokenHash)
        => Db.GetQuery<AuthCredentials>().Where(c => c.PasswordResetToken == tokenHash).FetchAsync();

    /// <summary>Counts one more failed sign-in after <paramref name="currentFailedCount"/>; the limit locks the account.</summary>
    public Task RecordFailedLoginAttemptAsync(DbObjectId credentialsId, int currentFailedCount)
        => ChangeAsync(credentialsId, c =>
        {
            // The count is set from the caller's value rather than incremented in the store;
            // passing 4 gives 5, which meets the limit of 5 and sets the lockout end thirty
            // minutes ahead.
            c.AccessFailedCount = currentFailedCount + 1;
            if (c.AccessFailedCount >= MaxFailedAccessAttempts)
                c.LockoutEndUtc = DateTime.UtcNow + LockoutDuration;
        });

    public Task RecordSuccessfulLoginAsync(DbObjectId credentialsId)
        => ChangeAsync(credentialsId, c =>
        {
            c.AccessFailedCount = 0;
            c.LockoutEndUtc = null;
            c.LastLoginUtc = DateTime.UtcNow;
            c.LoginCount++;
        });

    /// <summary>Clears the lockout and the failed count; false when no credentials have this id.</summary>
    public Task<bool> UnlockAccountAsync(DbObjectId credentialsId)
        => ChangeAsync(credentialsId, c =>
        {
            c.AccessFailedCount = 0;
            c.LockoutEndUtc = null;
        });

    /// <summary>
    /// Returns false without writing anything when no record has the id; otherwise the result is
    /// whatever the base update reports.
    /// </summary>
    private async Task<bool> ChangeAsync(DbObjectId credentialsId, Action<AuthCredentials> change)
    {
        var credentials = await Db.GetQuery<AuthCredentials>().Where(c => c.Id == credentialsId).FetchAsync();
        if (credentials == null)
            return false;
        change(credentials);
        credentials.ModifiedOnUtc = DateTime.UtcNow;
        return await UpdateAsync(credentials);
    }
}
