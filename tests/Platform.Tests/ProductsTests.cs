/*
 * Tests the product, brand and manufacturer services. Product reads go through a cache that is
 * refreshed only when writes go through ProductService itself. Brand names must be unique ignoring
 * case, and deleting a brand hides it while freeing its name. A manufacturer created without a
 * number gets the next yearly sequence number of its owning merchant, which must already exist.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Biz.Products;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Biz.Suppliers;
using TorroZo.Data.Platform;
using TorroZo.Services.Platform.Biz.Products;
using TorroZo.Services.Platform.Biz.Suppliers;

namespace Platform.Tests;

public class ProductsTests
{
    [Fact]
    public async Task Products_are_created_read_through_the_cache_listed_counted_updated_and_deleted()
    {
        var services = PlatformTestHost.Start();
        var products = services.GetRequiredService<ProductService>();
        var trail = (await products.CreateAsync(new Product { Name = "Trail shoe", CategoryId = "shoes" }))!;
        await products.CreateAsync(new Product { Name = "Road shoe", CategoryId = "shoes" });
        await products.CreateAsync(new Product { Name = "Shoe polish", CategoryId = "care" });
        var id = trail.Id.ToString();

        Assert.Equal("Trail shoe", (await products.GetByIdAsync(id))!.Name);
        await services.GetRequiredService<IProductRepository>().UpdateAsync(new Product { Id = trail.Id, Name = "Trail shoe v2", CategoryId = "shoes" });
        // The repository update bypasses the service, so the service keeps returning the name
        // cached by the earlier read.
        Assert.Equal("Trail shoe", (await products.GetByIdAsync(id))!.Name);

        // Page 1 of size 1, with an upper-case search that still matches and a category filter
        // that excludes the polish.
        Assert.Equal(["Road shoe"], (await products.ListAsync(1, 1, "ROAD", "shoes")).Select(p => p.Name));
        // "shoe" also matches "Shoe polish", so the count ignores case across all categories.
        Assert.Equal(3, await products.CountAsync("shoe"));
        Assert.Equal(1, await products.CountAsync(categoryId: "care"));

        trail.Name = "Fell shoe";
        Assert.True(await products.UpdateAsync(trail));
        // An update through the service replaces the cached entry, so the new name is read back.
        Assert.Equal("Fell shoe", (await products.GetByIdAsync(id))!.Name);
        Assert.True(await products.DeleteAsync(id));
        Assert.Null(await products.GetByIdAsync(id));
        // Deleting an id that is already gone returns false rather than throwing.
        Assert.False(await products.DeleteAsync(id));
    }

    [Fact]
    public async Task Brands_have_unique_names_are_updated_soft_deleted_and_found_by_manufacturer()
    {
        var brands = PlatformTestHost.Start().GetRequiredService<BrandService>();
        var maker = DbObjectId.NewId().ToString();
        var acme = await brands.CreateBrandAsync("Acme", website: "https://acme.test", manufacturerId: maker);
        var zen = await brands.CreateBrandAsync("Zen");

        // Name uniqueness ignores case, both when creating a brand and when renaming one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => brands.CreateBrandAsync("ACME"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => brands.UpdateBrandAsync(zen.Id, name: "acme"));
        // A manufacturer id like "nope" is refused with ArgumentException. The valid one above is
        // a generated object id.
        await Assert.ThrowsAsync<ArgumentException>(() => brands.CreateBrandAsync("Bad", manufacturerId: "nope"));
        // Passing the brand's own id excludes it from the check, so a brand is not in conflict
        // with its own name.
        Assert.True(await brands.IsBrandNameAvailableAsync("Acme", acme.Id));
        Assert.False(await brands.IsBrandNameAvailableAsync("Acme"));

        var updated = await brands.UpdateBrandAsync(acme.Id, fullName: "Acme Ltd", manufacturerId: "");
        // The website was left out of the update and is kept, while an empty manufacturer id
        // clears the link to null.
        Assert.Equal(("Acme Ltd", "https://acme.test", null), (updated.TagData!.FullName, updated.TagData.Website, updated.TagData.ManufacturerId));
        Assert.Empty(await brands.GetBrandsByManufacturerAsync(maker));
        await brands.UpdateBrandAsync(zen.Id, manufacturerId: maker);
        Assert.Equal(["Zen"], (await brands.GetBrandsByManufacturerAsync(maker)).Select(b => b.Name));

        Assert.True(await brands.DeleteBrandAsync(acme.Id));
        Assert.Equal(["Zen"], (await brands.GetBrandsAsync()).Select(b => b.Name));
        Assert.False(await brands.DeleteBrandAsync(acme.Id));
        // After the soft delete, the brand is gone from the listing, a second delete returns
        // false, and its name is free again.
        Assert.True(await brands.IsBrandNameAvailableAsync("Acme"));
    }

    [Fact]
    public async Task Manufacturers_get_the_next_number_of_their_merchant_and_are_read_updated_searched_and_deleted()
    {
        var services = PlatformTestHost.Start();
        var merchant = new Merchant { Name = "Shop" };
        // The merchant is saved first because creating a manufacturer for an unknown merchant
        // throws.
        await services.GetRequiredService<TorroZo.Data.Platform.Accounts.MerchantRepository>().SaveAsync(merchant);
        var manufacturers = services.GetRequiredService<ManufacturerService>();

        var first = await manufacturers.CreateManufacturerAsync(new Manufacturer { OwnerMerchantId = merchant.Id, Name = "Alpha Mills", CountryCode = "GB" });
        var second = await manufacturers.CreateManufacturerAsync(new Manufacturer { OwnerMerchantId = merchant.Id, Name = "Beta Works", CountryCode = "FR" });
        var own = await manufacturers.CreateManufacturerAsync(new Manufacturer { OwnerMerchantId = merchant.Id, Name = "Gamma", ManufacturerNumber = "OWN-1" });

        // Generated numbers take the form MFG-year-NNNN with four zero-padded digits, counting up
        // within the merchant.
        Assert.Equal($"MFG-{DateTime.UtcNow:yyyy}-0001", first.ManufacturerNumber);
        Assert.Equal($"MFG-{DateTime.UtcNow:yyyy}-0002", second.ManufacturerNumber);
        // A number supplied by the caller is kept as given.
        Assert.Equal("OWN-1", own.ManufacturerNumber);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            manufacturers.CreateManufacturerAsync(new Manufacturer { OwnerMerchantId = DbObjectId.NewId(), Name = "No merchant" }));

        first.Name = "Alpha Mills Ltd";
        await manufacturers.UpdateManufacturerAsync(first);
        Assert.Equal("Alpha Mills Ltd", (await manufacturers.GetManufacturerAsync(first.Id)).Name);
        Assert.Equal(["Beta Works"], (await manufacturers.SearchManufacturersAsync("works")).Select(m => m.Name));
        // The country filter matches "gb" against the stored "GB", and the text search above also
        // ignores case.
        Assert.Equal(["Alpha Mills Ltd"], (await manufacturers.SearchManufacturersAsync(countryCode: "gb")).Select(m => m.Name));
        Assert.True(await manufacturers.DeleteManufacturerAsync(first.Id));
        Assert.Null(await manufacturers.GetManufacturerAsync(first.Id));
    }
}
