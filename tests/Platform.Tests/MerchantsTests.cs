/*
 * Runs a merchant's lifecycle through MerchantService on a fresh test host. Two merchants are
 * stored, and one is read back by id and by email. Listings are filtered by status and by search
 * text, and the first merchant is then updated and deleted.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Biz.Merchants;
using TorroZo.Data.Platform;
using TorroZo.Services.Platform.Biz.Merchants;

namespace Platform.Tests;

public class MerchantsTests
{
    [Fact]
    public async Task Merchants_are_created_found_by_id_and_email_listed_by_status_updated_and_deleted()
    {
        var merchants = PlatformTestHost.Start().GetRequiredService<MerchantService>();
        var shop = await merchants.CreateAsync(new Merchant { BusinessName = "Corner Shop", Email = "owner@corner.test" });
        await merchants.CreateAsync(new Merchant { BusinessName = "Big Store", Email = "ops@big.test", Status = MerchantStatus.Active });
        var id = shop.Id.ToString();

        Assert.Equal("Corner Shop", (await merchants.GetByIdAsync(id))!.BusinessName);
        // The upper-case local part still finds the merchant, so email lookup is expected to
        // ignore case.
        Assert.Equal(shop.Id, (await merchants.GetByEmailAsync("OWNER@corner.test"))!.Id);
        Assert.Equal(["Big Store"], (await merchants.ListAsync(status: MerchantStatus.Active)).Select(m => m.BusinessName));
        Assert.Equal(["Corner Shop"], (await merchants.ListAsync(search: "corner")).Select(m => m.BusinessName));

        shop.Status = MerchantStatus.Suspended;
        Assert.True(await merchants.UpdateAsync(shop));
        Assert.Equal(MerchantStatus.Suspended, (await merchants.GetByIdAsync(id))!.Status);
        Assert.True(await merchants.DeleteAsync(id));
        // Deletion must also clear the email lookup, not just the id lookup.
        Assert.Null(await merchants.GetByEmailAsync("owner@corner.test"));
    }
}
