/*
 * Each record goes through the same steps: its identifying values are counted into PreRiskScore,
 * every non-blank personal field is overwritten with text built from the record id, the whole
 * document is written back to its MongoDB collection, and the values are counted again into
 * PostRiskScore. The merchant path covers the merchant's contacts and its addresses that have no
 * customer owner. The customer path covers the customer, the merchant's contacts sharing the
 * customer's email, and the customer's addresses at that merchant. Both paths fill one
 * AnonymizationResult per call.
 */
using TorroZo.Biz.Customers;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Directory;
using TorroZo.Data.Platform;

namespace TorroZo.Services.Platform.Security;

/// <summary>
/// Satisfies an erasure request by overwriting the personal fields of a merchant's or a customer's
/// stored records, so that the records stay for analytics but no longer identify anyone.
/// </summary>
public class DataAnonymizationService : IOEliteService
{
    private readonly PlatformDb _platformDb;

    public DataAnonymizationService(PlatformDb platformDb)
    {
        _platformDb = platformDb;
    }

    /// <summary>Anonymises the merchant's contacts and the merchant's own addresses.</summary>
    public async Task<AnonymizationResult> AnonymizeMerchantDataAsync(DbObjectId merchantId, string performedBy, string legalBasis)
    {
        // One result gathers the counts and the touched names from every contact and address
        // processed in this call.
        var result = new AnonymizationResult();
        // Every contact the merchant owns is taken, whatever its email.
        foreach (var contact in await _platformDb.Contacts.Where(c => c.OwnerMerchantId == merchantId).ToListAsync())
            await AnonymizeContactAsync(result, contact);

        // Requiring OwnerCustomerId to be null keeps this to the merchant's own addresses;
        // addresses tied to a customer are left out here.
        await AnonymizeAddressesAsync(result, a => a.OwnerMerchantId == merchantId && a.OwnerCustomerId == null);
        return result;
    }

    /// <summary>Anonymises the customer's profile, the customer's contact (found by the customer's email) and addresses at the merchant.</summary>
    public async Task<AnonymizationResult> AnonymizeCustomerDataAsync(DbObjectId customerId, DbObjectId merchantId, string performedBy,
        string legalBasis)
    {
        var result = new AnonymizationResult();
        // When no customer has this id, the customer and its contacts are skipped, but its
        // addresses at the merchant are still anonymized below.
        var customer = await _platformDb.GetQuery<Customer>().Where(c => c.Id == customerId).FetchAsync();
        if (customer is not null)
        {
            // This query must run before the email is overwritten, because it matches on the
            // customer's original address.
            foreach (var contact in await _platformDb.Contacts.Where(c => c.OwnerMerchantId == merchantId && c.PrimaryEmail == customer.Email).ToListAsync())
                await AnonymizeContactAsync(result, contact);

            // The score is taken before any field changes, so its difference from PostRiskScore is
            // the number of values removed; e.g. with email, first name and phone set and last
            // name blank, it adds 3 now and 0 afterwards.
            result.PreRiskScore += Risk(customer.Email, customer.FirstName, customer.LastName, customer.Phone);
            // A blank email comes back unchanged from Anonymize; the ! only quiets its nullable
            // return type.
            customer.Email = Anonymize(result, "biz_customers", nameof(Customer.Email), customer.Email, customer.Id)!;
            customer.FirstName = Anonymize(result, "biz_customers", nameof(Customer.FirstName), customer.FirstName, customer.Id);
            customer.LastName = Anonymize(result, "biz_customers", nameof(Customer.LastName), customer.LastName, customer.Id);
            customer.Phone = Anonymize(result, "biz_customers", nameof(Customer.Phone), customer.Phone, customer.Id);
            // The whole document is replaced by id, so the customer's other fields keep the values
            // loaded above.
            await Save(customer, customer.Id);
            result.PostRiskScore += Risk(customer.Email, customer.FirstName, customer.LastName, customer.Phone);
        }

        // Only addresses owned by both this customer and this merchant are touched.
        await AnonymizeAddressesAsync(result, a => a.OwnerCustomerId == customerId && a.OwnerMerchantId == merchantId);
        return result;
    }

    /// <summary>
    /// Scores, overwrites and stores one contact, adding its counts to the shared result.
    /// </summary>
    private async Task AnonymizeContactAsync(AnonymizationResult result, Contact contact)
    {
        result.PreRiskScore += Risk(contact.PrimaryEmail, contact.FirstName, contact.LastName);
        contact.PrimaryEmail = Anonymize(result, "core_contacts", nameof(Contact.PrimaryEmail), contact.PrimaryEmail, contact.Id);
        contact.FirstName = Anonymize(result, "core_contacts", nameof(Contact.FirstName), contact.FirstName, contact.Id);
        contact.LastName = Anonymize(result, "core_contacts", nameof(Contact.LastName), contact.LastName, contact.Id);
        await Save(contact, contact.Id);
        result.PostRiskScore += Risk(contact.PrimaryEmail, contact.FirstName, contact.LastName);
    }

    /// <summary>
    /// The filter is an expression, so the Where on Addresses can take it as part of the query.
    /// </summary>
    private async Task AnonymizeAddressesAsync(AnonymizationResult result, System.Linq.Expressions.Expression<Func<Address, bool>> filter)
    {
        foreach (var a in await _platformDb.Addresses.Where(filter).ToListAsync())
        {
            result.PreRiskScore += AddressRisk(a);
            a.Name = Anonymize(result, "core_addresses", nameof(Address.Name), a.Name, a.Id);
            a.ContactFullName = Anonymize(result, "core_addresses", nameof(Address.ContactFullName), a.ContactFullName, a.Id);
            a.ContactFirstName = Anonymize(result, "core_addresses", nameof(Address.ContactFirstName), a.ContactFirstName, a.Id);
            a.ContactMiddleName = Anonymize(result, "core_addresses", nameof(Address.ContactMiddleName), a.ContactMiddleName, a.Id);
            a.ContactLastName = Anonymize(result, "core_addresses", nameof(Address.ContactLastName), a.ContactLastName, a.Id);
            a.ContactEmail = Anonymize(result, "core_addresses", nameof(Address.ContactEmail), a.ContactEmail, a.Id);
            a.ContactPhoneNumber = Anonymize(result, "core_addresses", nameof(Address.ContactPhoneNumber), a.ContactPhoneNumber, a.Id);
            a.AddressLine1 = Anonymize(result, "core_addresses", nameof(Address.AddressLine1), a.AddressLine1, a.Id);
            a.AddressLine2 = Anonymize(result, "core_addresses", nameof(Address.AddressLine2), a.AddressLine2, a.Id);
            await Save(a, a.Id);
            result.PostRiskScore += AddressRisk(a);
        }
    }

    /// <summary>
    /// Counts all nine personal address fields, the same nine that AnonymizeAddressesAsync
    /// overwrites.
    /// </summary>
    private static int AddressRisk(Address a) => Risk(a.Name, a.ContactFullName, a.ContactFirstName, a.ContactMiddleName, a.ContactLastName,
        a.ContactEmail, a.ContactPhoneNumber, a.AddressLine1, a.AddressLine2);

    /// <summary>The number of identifying values among a record's personal fields: those neither blank nor already a stand-in.</summary>
    private static int Risk(params string?[] values)
        => values.Count(v => !string.IsNullOrEmpty(v) && !v.StartsWith("anonymized-"));

    /// <summary>
    /// The stand-in value for one personal field: blank stays blank, anything else becomes
    /// "anonymized-{record id}".
    /// </summary>
    private static string? Anonymize(AnonymizationResult result, string collection, string field, string? value, DbObjectId id)
    {
        // Null and empty values come back as they are and add nothing to the result lists.
        if (string.IsNullOrEmpty(value))
            return value;
        // The Contains checks list each collection and each collection.field pair once, however
        // many records are processed.
        if (!result.ProcessedCollections.Contains(collection))
            result.ProcessedCollections.Add(collection);
        if (!result.AnonymizedFields.Contains($"{collection}.{field}"))
            result.AnonymizedFields.Add($"{collection}.{field}");
        // Every non-blank field of a record gets the same text built from its id, so a contact's
        // email and names all read anonymized-{that id}; Risk skips values with this prefix.
        return $"anonymized-{id}";
    }

    /// <summary>
    /// Replaces the stored document whose id matches with the changed entity.
    /// </summary>
    private Task<long> Save<T>(T entity, DbObjectId id) where T : BaseEntity
        => _platformDb.GetMongoDbCollection<T>().ReplaceOneAsync(e => e.Id == id, entity);
}

/// <summary>
/// What an anonymisation changed: the collections and fields, and the number of identifying values
/// held before (PreRiskScore) and after (PostRiskScore).
/// </summary>
public class AnonymizationResult
{
    public bool Success { get; set; } = true;
    /// <summary>
    /// Each result gets a new GUID string, so every anonymisation call carries its own id.
    /// </summary>
    public string RequestId { get; set; } = Guid.NewGuid().ToString();
    public List<string> ProcessedCollections { get; set; } = new();
    public List<string> AnonymizedFields { get; set; } = new();
    /// <summary>
    /// Summed across every record the call processed; it counts identifying values, not records.
    /// </summary>
    public int PreRiskScore { get; set; }
    public int PostRiskScore { get; set; }
}
