/*
 * Wraps ManufacturerRepository with create, read, update, delete and search calls. Creation first
 * fills in a missing manufacturer number by asking NumberGenerationService for one, using the
 * owner merchant id, and only then stores the record. Every other method passes its arguments
 * straight to the repository and returns its result unchanged.
 */
using TorroZo.Common.Platform.Biz.Suppliers;
using TorroZo.Data.Common.Contexts;
using TorroZo.Data.Platform.Biz.Suppliers;
using TorroZo.Services.Platform.Accounts;

namespace TorroZo.Services.Platform.Biz.Suppliers;

public class ManufacturerService:IOEliteService
{
    #region Properties Declaration

    private ManufacturerRepository _manufacturerRepository;
    private NumberGenerationService _numberGenerationService;
    #endregion
    #region Constructors

    public ManufacturerService(ManufacturerRepository manufacturerRepository, 
        NumberGenerationService numberGenerationService)
    {
        _manufacturerRepository = manufacturerRepository;
        _numberGenerationService = numberGenerationService;
    }
    #endregion
    #region Methods Declaration

    public async Task<Manufacturer> CreateManufacturerAsync(Manufacturer manufacturer)
    {
        // A null or empty number counts as missing, while any non-empty number from the caller is
        // kept as is. A generated number is written onto the passed object, so the caller's
        // instance changes too.
        if (string.IsNullOrEmpty(manufacturer.ManufacturerNumber))
        {
            manufacturer.ManufacturerNumber = await _numberGenerationService.GenerateManufacturerNumberAsync(manufacturer.OwnerMerchantId);
        }

        return await _manufacturerRepository.CreateAsync(manufacturer);
    }

    public async Task<Manufacturer> GetManufacturerAsync(DbObjectId manufacturerId)
    {
        return await _manufacturerRepository.GetByIdAsync(manufacturerId);
    }

    public async Task<Manufacturer> UpdateManufacturerAsync(Manufacturer manufacturer)
    {
        return await _manufacturerRepository.UpdateAsync(manufacturer);
    }

    public async Task<bool> DeleteManufacturerAsync(DbObjectId manufacturerId)
    {
        return await _manufacturerRepository.DeleteAsync(manufacturerId);
    }
    #endregion

    /// <summary>
    /// With the defaults, the first 50 matches are returned, and a null search term or country code
    /// is passed on as null.
    /// </summary>
    public async Task<List<Manufacturer>> SearchManufacturersAsync(string searchTerm = null, string countryCode = null, int skip = 0, int limit = 50)
    {
        return await _manufacturerRepository.SearchAsync(searchTerm, countryCode, skip, limit);
    } 
}
