/*
 * Reads and writes contacts by passing queries and entities straight to the contact repository.
 * Its only additions are small helpers that build a ContactQuery from an email, an optional
 * merchant id or a contact id.
 */
using TorroZo.Data.Platform.Accounts;
using TorroZo.Common.Platform.Accounts;

namespace TorroZo.Services.Platform.Accounts;

public class ContactService : IOEliteService
{
    private readonly ContactRepository _contactRepository;

    public ContactService(ContactRepository contactRepository)
    {
        _contactRepository = contactRepository;
    }

    public Task<Contact?> GetContactAsync(ContactQuery query)
    {
        return _contactRepository.GetContactAsync(query);
    }

    public Task<ContactCollection> GetContactsAsync(ContactQuery query)
    {
        return _contactRepository.GetContactsAsync(query);
    }

    public Task<Contact?> GetContactByEmailAsync(string email, DbObjectId? ownerMerchantId = null)
    {
        return _contactRepository.GetContactAsync(new ContactQuery()
        {
            Email = email,
            OwnerMerchantId = ownerMerchantId
        });
    }

    /// <summary>
    /// The argument is only placed in the Email field, so the lookup matches it as an email
    /// address.
    /// </summary>
    public async Task<Contact> GetContactByEmailOrUsernameAsync(string emailOrUsername)
    {
        var contact = await _contactRepository.GetContactAsync(new ContactQuery
        {
            Email = emailOrUsername
        });

        return contact;
    }

    /// <summary>
    /// Uses the collection query and takes the first match, giving null when no contact has that
    /// id.
    /// </summary>
    public async Task<Contact?> GetContactAsync(DbObjectId contactId)
    {
        return (await _contactRepository.GetContactsAsync(new ContactQuery()
        {
            ContactId = contactId,
        })).FirstOrDefault();
    }


    public Task<Contact> CreateContactAsync(Contact contact)
    {
        return _contactRepository.CreateContactAsync(contact);
    }

    /// <summary>
    /// Updating goes through the repository's SaveAsync rather than a separate update call.
    /// </summary>
    public Task<Contact> UpdateContactAsync(Contact contact)
    {
        return _contactRepository.SaveAsync(contact);
    }
}
