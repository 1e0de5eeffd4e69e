/*
 * Wraps BrandRepository with validation for brand tags. Reads pass straight through, while create,
 * update and delete first look the brand up by name or id, check that the name is not held by
 * another brand, and parse the manufacturer id before writing back through the repository. A brand
 * is a Tag<BrandData> whose Name is checked for uniqueness and whose TagData holds the full name,
 * website and optional manufacturer id. Deletion sets the status to Deleted and updates the record
 * rather than removing it, and each write is logged through platformAppConfig.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Biz.Products;
using TorroZo.Common.Platform.Directory;
using TorroZo.Common.Platform.Global;
using TorroZo.Data.Platform.Biz.Products;

namespace TorroZo.Services.Platform.Biz.Products;

public class BrandService : IOEliteService
{
    private readonly BrandRepository _brandRepository;
    private readonly PlatformAppConfig _platformAppConfig;

    public BrandService(PlatformAppConfig platformAppConfig, BrandRepository brandRepository)
    {
        _brandRepository = brandRepository;
        _platformAppConfig = platformAppConfig;
    }

    public PlatformAppConfig platformAppConfig => _platformAppConfig;

    public async Task<List<Tag<BrandData>>> GetBrandsAsync()
    {
        var brands = await _brandRepository.GetBrandsAsync();
        // Copies the repository's sequence into a concrete List for callers.
        return brands.ToList();
    }

    public Task<Tag<BrandData>?> GetBrandAsync(string id)
    {
        return _brandRepository.GetBrandAsync(id);
    }

    public Task<Tag<BrandData>?> GetBrandByNameAsync(string name)
    {
        return _brandRepository.GetBrandByNameAsync(name);
    }

    public async Task<Tag<BrandData>> CreateBrandAsync(
        string name,
        string? fullName = null,
        string? website = null,
        string? manufacturerId = null,
        DbObjectId? createdBy = null)
    {
        // Validate input
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Brand name is required");
        }

        // Check if brand already exists
        var existingBrand = await GetBrandByNameAsync(name);
        if (existingBrand != null)
        {
            throw new InvalidOperationException($"Brand with name '{name}' already exists");
        }

        // Validate manufacturerId if provided
        DbObjectId? manufacturerObjectId = null;
        // A null or empty manufacturerId leaves the brand with no manufacturer. A non-empty value
        // that DbObjectId cannot parse throws before anything is written.
        if (!string.IsNullOrEmpty(manufacturerId))
        {
            if (!DbObjectId.TryParse(manufacturerId, out var parsedId))
            {
                throw new ArgumentException("Invalid manufacturer ID format");
            }
            manufacturerObjectId = parsedId;
        }

        // Create new brand tag
        var brand = new Tag<BrandData>
        {
            Id = DbObjectId.NewId(),
            Name = name,
            TagData = new BrandData
            {
                FullName = fullName ?? name,
                Website = website ?? string.Empty,
                ManufacturerId = manufacturerObjectId
            },
            Status = EntityStatus.Active
        };

        // FullName falls back to the name and Website to an empty string. For example,
        // CreateBrandAsync("Alpha") stores FullName "Alpha", Website "", no manufacturer and
        // Active status. The instance returned by the repository is what gets logged and returned.
        var result = await _brandRepository.CreateAsync(brand);
        platformAppConfig.LogInformation("Brand created: {BrandId} - {BrandName}", result.Id, result.Name);
        
        return result;
    }

    public async Task<Tag<BrandData>> UpdateBrandAsync(
        string id,
        string? name = null,
        string? fullName = null,
        string? website = null,
        string? manufacturerId = null,
        DbObjectId? modifiedBy = null)
    {
        // Validate input
        if (!DbObjectId.TryParse(id, out var brandId))
        {
            // A malformed id throws ArgumentException up front, while a well-formed id with no
            // matching brand throws KeyNotFoundException below.
            throw new ArgumentException("Invalid brand ID format");
        }

        var brand = await GetBrandAsync(id);
        if (brand == null)
        {
            throw new KeyNotFoundException("Brand not found");
        }

        // Check name uniqueness if changing name
        if (!string.IsNullOrEmpty(name))
        {
            var existingBrand = await GetBrandByNameAsync(name);
            // A match on the brand's own id is allowed, so renaming a brand to its current name
            // succeeds. An empty name leaves the name unchanged.
            if (existingBrand != null && existingBrand.Id != id)
            {
                throw new InvalidOperationException($"Brand with name '{name}' already exists");
            }

            brand.Name = name;
        }

        // Update properties in TagData
        if (brand.TagData != null)
        {
            // Null means keep the current value. An empty string is written through, so website ""
            // clears the website.
            if (fullName != null)
            {
                brand.TagData.FullName = fullName;
            }

            if (website != null)
            {
                brand.TagData.Website = website;
            }

            // There are three cases: null keeps the link, an empty string removes it, and any
            // other value must parse or the call throws. By then Name may already be changed on
            // the in-memory object, but nothing has been saved.
            if (manufacturerId != null)
            {
                if (string.IsNullOrEmpty(manufacturerId))
                {
                    brand.TagData.ManufacturerId = null;
                }
                else
                {
                    if (!DbObjectId.TryParse(manufacturerId, out var parsedManufacturerId))
                    {
                        throw new ArgumentException("Invalid manufacturer ID format");
                    }
                    brand.TagData.ManufacturerId = parsedManufacturerId;
                }
            }
        }


        // All changes are saved in one repository update. If TagData is null, only a rename is
        // persisted.
        var result = await _brandRepository.UpdateAsync(brand);
        platformAppConfig.LogInformation("Brand updated: {BrandId}", id);
        
        return result;
    }

    public async Task<bool> DeleteBrandAsync(string id, DbObjectId? deletedBy = null)
    {
        if (!DbObjectId.TryParse(id, out var brandId))
        {
            throw new ArgumentException("Invalid brand ID format");
        }

        // Unlike update, a missing brand returns false instead of throwing.
        var brand = await GetBrandAsync(id);
        if (brand == null)
        {
            return false;
        }

        // Soft delete
        brand.Status = EntityStatus.Deleted;
        await _brandRepository.UpdateAsync(brand);
        
        platformAppConfig.LogInformation("Brand deleted: {BrandId}", id);
        
        return true;
    }

    public async Task<bool> IsBrandNameAvailableAsync(string name, string? excludeId = null)
    {
        var existingBrand = await GetBrandByNameAsync(name);
        
        // Any brand already holding the name makes it unavailable, unless excludeId equals that
        // brand's id, which lets an edit keep its own name.
        if (existingBrand == null)
        {
            return true;
        }

        // If we're editing, exclude the current brand being edited
        if (!string.IsNullOrEmpty(excludeId) && existingBrand.Id == excludeId)
        {
            return true;
        }

        return false;
    }

    public Task<List<Tag<BrandData>>> GetBrandsByManufacturerAsync(string manufacturerId)
    {
        // The manufacturer id is passed through as a string without being parsed here.
        return _brandRepository.GetBrandsByManufacturerAsync(manufacturerId);
    }
}
