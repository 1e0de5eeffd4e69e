/*
 * Reads and writes contacts, filtering them with one expression built from a contact query.
 */
using TorroZo.Common.Platform.Accounts;

namespace TorroZo.Data.Platform.Accounts;

public class ContactRepository(PlatformDb db) : PlatformRepository<Contact>(db)
{
    public async Task<ContactCollection> GetContactsAsync(ContactQuery query)
        => [.. await Db.GetQuery<Contact>().Where(Matches(query)).ToListAsync()];

    public Task<Contact?> GetContactAsync(ContactQuery query) => Db.GetQuery<Contact>().Where(Matches(query)).FetchAsync();

    public Task<Contact> CreateContactAsync(Contact contact) => CreateAsync(contact);

    /// <summary>Replaces the stored contact, or stores it when it is new.</summary>
    public async Task<Contact> SaveAsync(Contact contact)
        => contact.Id != DbObjectId.Empty && await UpdateAsync(contact) ? contact : await CreateAsync(contact);

    /// <summary>
    /// Each criterion applies only when it is set: an empty contact id or associated merchant id, a
    /// null or empty owner id, and a null email each match every contact. The email comparison
    /// ignores case.
    /// </summary>
    private static System.Linq.Expressions.Expression<Func<Contact, bool>> Matches(ContactQuery query)
        => c => (query.ContactId == DbObjectId.Empty || c.Id == query.ContactId)
                && (query.OwnerMerchantId == null || query.OwnerMerchantId == DbObjectId.Empty || c.OwnerMerchantId == query.OwnerMerchantId)
                && (query.AssociatedMerchantId == DbObjectId.Empty || c.AssociatedMerchantId == query.AssociatedMerchantId)
                && (query.Email == null || string.Equals(c.PrimaryEmail, query.Email, StringComparison.OrdinalIgnoreCase));
}
