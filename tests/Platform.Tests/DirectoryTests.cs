/*
 * Tests the directory services. It checks a merchant's category tree, addresses kept per merchant,
 * and lookups of countries, currencies and languages. Category and address calls all take a
 * merchant id. The tests show that an item read, changed or deleted under another merchant id is
 * not found, and is left as it was. The category test builds a three-level tree, then reads it in
 * several shapes, moves a branch and checks that a cycle is refused. It then deletes only leaves.
 * The reference-data test creates records through repositories and reads them back through the
 * directory, country and currency services.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Common.Platform.Directory;
using TorroZo.Data.Platform.Directory;
using TorroZo.Services.Platform.Directory;

namespace Platform.Tests;

public class DirectoryTests
{
    [Fact]
    public async Task A_merchants_category_tree_is_built_read_moved_without_cycles_and_pruned_leaf_first()
    {
        var categories = PlatformTestHost.Start().GetRequiredService<CategoryService<CategoryData>>();
        var merchant = DbObjectId.NewId();
        // Creates a category for this test's merchant. The parent and sort order are optional.
        async Task<Category<CategoryData>> Add(string name, Category<CategoryData>? parent = null, int order = 0)
            => await categories.CreateCategoryAsync(new Category<CategoryData> { Name = name, ParentId = parent?.Id, SortOrder = order }, merchant);
        var clothes = await Add("Clothes");
        var home = await Add("Home", order: -1);
        var shirts = await Add("Shirts", clothes);
        var linen = await Add("Linen", shirts);
        await Add("Garden");

        var roots = await categories.GetCategoriesAsync(merchant);
        // The roots are ordered by SortOrder, so Home (-1) comes first. Clothes and Garden both
        // have 0 and keep their creation order.
        Assert.Equal(["Home", "Clothes", "Garden"], roots.Select(c => c.Name));
        Assert.Equal(("Shirts", "Linen"), (roots[1].Children!.Single().Name, roots[1].Children![0].Children!.Single().Name));
        Assert.Empty(await categories.GetCategoriesAsync(DbObjectId.NewId()));
        // Passing a parent id returns only that category's direct children.
        Assert.Equal(["Shirts"], (await categories.GetCategoriesAsync(merchant, clothes.Id)).Select(c => c.Name));
        // The chain runs from the root down to the category itself.
        Assert.Equal(["Clothes", "Shirts", "Linen"], (await categories.GetCategoryWithAncestorsAsync(linen.Id, merchant)).Select(c => c.Name));
        // The descendants leave out the starting category, and each parent comes before its child.
        Assert.Equal(["Shirts", "Linen"], (await categories.GetDescendantsAsync(clothes.Id, merchant)).Select(c => c.Name));
        Assert.Null(await categories.GetCategoryByIdAsync(clothes.Id, DbObjectId.NewId()));

        // Moving a category under its own descendant is refused, because it would make a cycle.
        await Assert.ThrowsAsync<InvalidOperationException>(() => categories.MoveCategoryAsync(clothes.Id, linen.Id, merchant));
        // After the move, Clothes has no children left, which is why it can be deleted below.
        Assert.Equal(home.Id, (await categories.MoveCategoryAsync(shirts.Id, home.Id, merchant))!.ParentId);
        Assert.Equal(["Home", "Shirts", "Linen"], (await categories.GetCategoryWithAncestorsAsync(linen.Id, merchant)).Select(c => c.Name));
        Assert.Equal("Bedding", (await categories.UpdateCategoryAsync(linen.Id, new Category<CategoryData> { Name = "Bedding", ParentId = shirts.Id }, merchant))!.Name);
        // A category that still has a child cannot be deleted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => categories.DeleteCategoryAsync(shirts.Id, merchant));
        Assert.True(await categories.DeleteCategoryAsync(clothes.Id, merchant));
        Assert.False(await categories.DeleteCategoryAsync(clothes.Id, merchant));
    }

    [Fact]
    public async Task Addresses_are_kept_per_merchant_by_contact_customer_and_purpose()
    {
        var addresses = PlatformTestHost.Start().GetRequiredService<AddressService>();
        var merchant = DbObjectId.NewId();
        var other = DbObjectId.NewId();
        var contact = DbObjectId.NewId();
        var customer = DbObjectId.NewId();
        // The OwnerMerchantId given on the address is replaced by the merchant passed to the call.
        var office = await addresses.CreateAddressAsync(new Address { OwnerContactId = contact, Name = "Office", AddressPurpose = AddressPurpose.Business, OwnerMerchantId = other }, merchant);
        await addresses.CreateAddressAsync(new Address { OwnerCustomerId = customer, Name = "Home", AddressPurpose = AddressPurpose.Shipping }, merchant);
        await addresses.CreateAddressAsync(new Address { OwnerCustomerId = customer, Name = "Work", AddressPurpose = AddressPurpose.Billing }, merchant);

        Assert.Equal(merchant, office.OwnerMerchantId);
        Assert.Null(await addresses.GetAddressByIdAsync(office.Id, other));
        Assert.Equal(["Office"], (await addresses.GetAddressesByContactIdAsync(contact, merchant)).Select(a => a.Name));
        // A customer's addresses come back in creation order.
        Assert.Equal(["Home", "Work"], (await addresses.GetAddressesByCustomerIdAsync(customer, merchant)).Select(a => a.Name));
        Assert.Equal(["Work"], (await addresses.GetAddressesByPurposeAsync(customer, AddressPurpose.Billing, merchant)).Select(a => a.Name));
        Assert.Empty(await addresses.GetAddressesByCustomerIdAsync(customer, other));

        // An update under the wrong merchant returns null and leaves the address unchanged.
        Assert.Null(await addresses.UpdateAddressAsync(office.Id, new Address { Name = "Stolen" }, other));
        var updated = await addresses.UpdateAddressAsync(office.Id, new Address { Name = "HQ", TownCity = "Leeds" }, merchant);
        // The purpose comes back as General rather than the stored Business, so the update takes
        // it from the new object.
        Assert.Equal(("HQ", "Leeds", AddressPurpose.General), (updated!.Name, updated.TownCity, updated.AddressPurpose));
        // Delete under the wrong merchant returns false, and the address is still there for the
        // owner to delete.
        Assert.False(await addresses.DeleteAddressAsync(office.Id, other));
        Assert.True(await addresses.DeleteAddressAsync(office.Id, merchant));
        Assert.Null(await addresses.GetAddressByIdAsync(office.Id, merchant));
    }

    [Fact]
    public async Task Countries_currencies_and_languages_are_found_by_id_and_iso_code()
    {
        var services = PlatformTestHost.Start();
        var countries = services.GetRequiredService<CountryRepository>();
        var uk = await countries.CreateAsync(new Country { Name = "United Kingdom", TwoLetterIsoCode = "GB", ThreeLetterIsoCode = "GBR" });
        await countries.CreateAsync(new Country { Name = "France", TwoLetterIsoCode = "FR", ThreeLetterIsoCode = "FRA" });
        var euro = await services.GetRequiredService<CurrencyRepository>().CreateAsync(new Currency { Name = "Euro", ThreeLetterCode = "EUR" });
        await services.GetRequiredService<LanguageRepository>().CreateAsync(new Language { Name = "German", Alpha2 = "de", Alpha3B = "ger", Alpha3T = "deu" });
        var directory = services.GetRequiredService<DirectoryService>();

        // The countries are returned sorted by name, not in creation order.
        Assert.Equal(["France", "United Kingdom"], (await directory.GetCountriesAsync()).Select(c => c.Name));
        Assert.Equal(uk.Id, (await directory.GetCountryByIsoCodeAsync("GBR"))!.Id);
        Assert.Equal("GB", (await directory.GetCountryAsync(uk.Id.ToString()))!.TwoLetterIsoCode);
        // This lower-case two-letter code finds nothing.
        Assert.Null(await directory.GetCountryByIsoCodeAsync("gb"));
        Assert.Equal(euro.Id, (await directory.GetCurrencyByIsoCodeAsync("EUR"))!.Id);
        Assert.Equal("Euro", (await directory.GetCurrencyAsync(euro.Id.ToString()))!.Name);
        // The language is found by its Alpha3T code.
        Assert.Equal("German", (await directory.GetLanguageByIsoCodeAsync("deu"))!.Name);
        var all = await directory.GetAllDirectoryDataAsync();
        Assert.Equal((2, 1, 1), (all.Countries.Count, all.Currencies.Count, all.Languages.Count));
        // PageIndex 0 is the first page. With size 1 and the name sorted descending, only the last
        // name alphabetically is returned.
        Assert.Equal(["United Kingdom"], (await services.GetRequiredService<CountryService>()
            .GetCountriesAsync(new CountryQuery { PageIndex = 0, PageSize = 1, Sort = "name desc" })).Select(c => c.Name));
        Assert.Equal("Euro", (await services.GetRequiredService<CurrencyService>().GetCurrenciesAsync(new CurrencyQuery())).Single().Name);
    }
}
