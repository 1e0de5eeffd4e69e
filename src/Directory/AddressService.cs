/*
 * Exposes merchant-scoped address operations over AddressRepository: lookups, creation, wholesale
 * update and deletion. Single-address reads and updates load the record by id and then compare
 * OwnerMerchantId, so an address of another merchant looks exactly like a missing one. List
 * queries and the delete existence check pass merchantId on to the repository instead.
 */
using TorroZo.Common.Platform.Directory;
using TorroZo.Data.Platform.Directory;

namespace TorroZo.Services.Platform.Directory;

public class AddressService : IOEliteService
{
    private readonly AddressRepository _addressRepository;

    public AddressService(AddressRepository addressRepository)
    {
        _addressRepository = addressRepository;
    }

    #region Address Methods

    /// <summary>
    /// Returns null both when no address has this id and when it belongs to another merchant, so
    /// callers cannot tell the two cases apart.
    /// </summary>
    public async Task<Address?> GetAddressByIdAsync(DbObjectId addressId, DbObjectId merchantId)
    {
        var address =  await _addressRepository.GetByIdAsync(addressId);
        if (address is null || address.OwnerMerchantId != merchantId)
            return null;
        return address;
    }

    public async Task<List<Address>> GetAddressesByContactIdAsync(DbObjectId contactId, DbObjectId merchantId)
    {
        return await _addressRepository.GetByContactIdAsync(contactId, merchantId);
    }

    public async Task<List<Address>> GetAddressesByCustomerIdAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        return await _addressRepository.GetByCustomerIdAsync(customerId, merchantId);
    }

    public async Task<List<Address>> GetAddressesByPurposeAsync(DbObjectId ownerId, 
        AddressPurpose purpose, 
        DbObjectId merchantId)
    {
        return await _addressRepository.GetByPurposeAsync(ownerId, purpose, merchantId);
    }

    public async Task<Address> CreateAddressAsync(Address address, DbObjectId merchantId)
    {
        // The merchant and creation time are stamped here, overwriting any values the caller put
        // on the address.
        address.OwnerMerchantId = merchantId;
        address.CreatedOnUtc = DateTime.UtcNow;
        return await _addressRepository.CreateAsync(address);
    }

    public async Task<Address?> UpdateAddressAsync(DbObjectId addressId,
        Address updates, DbObjectId merchantId)
    {
        var address = await _addressRepository.GetByIdAsync(addressId);
        if (address is null || address.OwnerMerchantId != merchantId)
            return null;

        // Update fields
        address.Name = updates.Name;
        // Every listed field is copied as is, so a null in updates clears the stored value;
        // OwnerMerchantId and CreatedOnUtc are not assigned here and keep their stored values.
        address.ContactFullName = updates.ContactFullName;
        address.ContactFirstName = updates.ContactFirstName;
        address.ContactMiddleName = updates.ContactMiddleName;
        address.ContactLastName = updates.ContactLastName;
        address.ContactPhoneNumber = updates.ContactPhoneNumber;
        address.ContactEmail = updates.ContactEmail;
        address.AddressLine1 = updates.AddressLine1;
        address.AddressLine2 = updates.AddressLine2;
        address.AddressLine3 = updates.AddressLine3;
        address.TownCity = updates.TownCity;
        address.ZipPostcode = updates.ZipPostcode;
        address.StateProvince = updates.StateProvince;
        address.Country = updates.Country;
        address.AddressPurpose = updates.AddressPurpose;

        return await _addressRepository.SaveAsync(address);
    }

    public async Task<bool> DeleteAddressAsync(DbObjectId addressId, DbObjectId merchantId)
    {
        // Ownership is checked through ExistsAsync with merchantId, while DeleteAsync itself
        // receives only the id; a missing or foreign address gives false without any delete call.
        var exists = await _addressRepository.ExistsAsync(addressId, merchantId);
        if (!exists)
            return false;

        return await _addressRepository.DeleteAsync(addressId);
    }

    #endregion
}
