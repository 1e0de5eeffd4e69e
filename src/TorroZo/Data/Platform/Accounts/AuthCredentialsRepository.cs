using TorroZo.Common.Platform.Accounts;

namespace TorroZo.Data.Platform.Accounts;

public class AuthCredentialsRepository(PlatformDb db) : PlatformRepository<AuthCredentials>(db)
{
    public Task<AuthCredentials?> GetByContactIdAsync(DbObjectId contactId)
        => Db.GetQuery<AuthCredentials>().Where(c => c.ContactId == contactId).FetchAsync();
}
