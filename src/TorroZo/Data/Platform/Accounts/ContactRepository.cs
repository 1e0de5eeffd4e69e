using TorroZo.Common.Platform.Accounts;

namespace TorroZo.Data.Platform.Accounts;

public class ContactRepository(PlatformDb db) : PlatformRepository<Contact>(db)
{
    public async Task<IEnumerable<Contact>> GetContactsAsync(ContactQuery query)
        => await Db.GetQuery<Contact>().Where(Matches(query)).ToListAsync();

    public Task<Contact?> GetContactAsync(ContactQuery query) => Db.GetQuery<Contact>().Where(Matches(query)).FetchAsync();

    private static System.Linq.Expressions.Expression<Func<Contact, bool>> Matches(ContactQuery query)
        => c => (query.ContactId == DbObjectId.Empty || c.Id == query.ContactId)
                && (query.OwnerMerchantId == DbObjectId.Empty || c.OwnerMerchantId == query.OwnerMerchantId)
                && (query.AssociatedMerchantId == DbObjectId.Empty || c.AssociatedMerchantId == query.AssociatedMerchantId);
}
