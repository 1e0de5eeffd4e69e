/*
 * Tests the create, read, list, update and delete services for tenants, settings, roles, users and
 * categories, each on a fresh host. Besides the plain round trips, it checks how paging is
 * numbered and clamped, that search ignores case, and that a tenant update only changes the fields
 * it sets. It also checks that settings are replaced by key, that a user's password is hashed on
 * create, and that a missing or malformed id gives null or false rather than an exception.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Biz.Categories;
using TorroZo.Biz.Roles;
using TorroZo.Biz.Settings;
using TorroZo.Biz.Users;
using TorroZo.DTOs.Tenant;
using TorroZo.Services.Platform.Biz;
using TorroZo.Services.Platform.Biz.Categories;
using TorroZo.Services.Platform.Biz.Roles;
using TorroZo.Services.Platform.Biz.Settings;
using TorroZo.Services.Platform.Biz.Tenant;
using TorroZo.Services.Platform.Biz.Users;
using Tenant = TorroZo.Biz.Tenant.Tenant;

namespace Platform.Tests;

public class DataServicesTests
{
    [Fact]
    public async Task Tenants_are_created_read_listed_updated_and_deleted()
    {
        var tenants = PlatformTestHost.Start().GetRequiredService<TenantService>();
        var acme = await tenants.CreateAsync(new Tenant { Name = "Acme", Domain = "acme.test", Plan = "basic", Features = ["shop"] });
        await tenants.CreateAsync(new Tenant { Name = "Globex", Domain = "globex.test" });
        var id = acme.Id.ToString();

        Assert.Equal("acme.test", (await tenants.GetByIdAsync(id)).Domain);
        // The upper-case search term still finds only the second tenant, so the search ignores
        // case.
        Assert.Equal(["Globex"], (await tenants.ListAsync(1, 20, "GLOBEX")).Select(t => t.Name));
        // Page 2 with size 1 returns the second tenant created, so pages count from 1 in creation
        // order.
        Assert.Equal(["Globex"], (await tenants.ListAsync(2, 1)).Select(t => t.Name));

        // The empty Name leaves the stored name unchanged, while Plan and Status are applied.
        var updated = await tenants.UpdateAsync(id, new TenantUpdateDto { Plan = "pro", Status = "suspended", Name = "" });

        Assert.Equal(("Acme", "pro", "suspended"), (updated.Name, updated.Plan, updated.Status));
        var read = await tenants.GetByIdAsync(id);
        // Features were not part of the update, and the stored value survives the update.
        Assert.Equal(("Acme", "pro", "suspended", "shop"), (read.Name, read.Plan, read.Status, read.Features.Single()));
        Assert.True(await tenants.DeleteAsync(id));
        Assert.Null(await tenants.GetByIdAsync(id));
        // After deletion, update returns null and a second delete returns false; neither throws.
        Assert.Null(await tenants.UpdateAsync(id, new TenantUpdateDto { Name = "Gone" }));
        Assert.False(await tenants.DeleteAsync(id));
    }

    [Fact]
    public async Task Tenant_paging_is_clamped_and_an_unknown_or_malformed_id_finds_nothing()
    {
        var tenants = PlatformTestHost.Start().GetRequiredService<TenantService>();
        for (var i = 0; i < 101; i++)
            await tenants.CreateAsync(new Tenant { Name = $"t{i}" });

        // A page size of 500 is cut down to 100, even though 101 tenants exist.
        Assert.Equal(100, (await tenants.ListAsync(1, 500)).Count);
        Assert.Equal("t0", (await tenants.ListAsync(0, 0)).First().Name);
        // Page 0 and size 0 fall back to the first page, with 20 items, starting at the first
        // tenant created.
        Assert.Equal(20, (await tenants.ListAsync(0, 0)).Count);
        Assert.Null(await tenants.GetByIdAsync("not-an-id"));
        Assert.Null(await tenants.GetByIdAsync(TorroZo.DbObjectId.NewId().ToString()));
    }

    [Fact]
    public async Task Settings_upsert_by_key_and_list_by_category()
    {
        var settings = PlatformTestHost.Start().GetRequiredService<SettingService>();
        var first = await settings.CreateAsync(new Setting { Key = "theme", Value = "dark", Category = "ui" });
        await settings.CreateAsync(new Setting { Key = "currency", Value = "GBP", Category = "shop" });

        // The key is taken from the argument, not from the body's Key, so the existing "theme"
        // setting keeps its Id and no "ignored" key appears.
        var replaced = await settings.UpdateByKeyAsync("theme", new Setting { Key = "ignored", Value = "light", Category = "ui" });

        Assert.Equal(first.Id, replaced.Id);
        Assert.Equal("light", (await settings.GetByKeyAsync("theme")).Value);
        Assert.Null(await settings.GetByKeyAsync("ignored"));
        Assert.Equal(["theme"], (await settings.ListAsync(category: "ui")).Select(s => s.Key));
        Assert.Equal(2, (await settings.ListAsync()).Count);
        Assert.True(await settings.DeleteAsync(first.Id.ToString()));
        Assert.Null(await settings.GetByIdAsync(first.Id.ToString()));
    }

    [Fact]
    public async Task Roles_are_created_found_by_name_listed_updated_and_deleted()
    {
        var roles = PlatformTestHost.Start().GetRequiredService<RoleService>();
        var admin = await roles.CreateAsync(new Role { Name = "Admin" });
        await roles.CreateAsync(new Role { Name = "Editor" });

        admin.Description = "Everything";
        // The whole role is written back. The same call on the deleted role later returns false.
        Assert.True(await roles.UpdateAsync(admin));
        Assert.Equal("Everything", (await roles.GetByNameAsync("Admin")).Description);
        Assert.Equal(["Editor"], (await roles.ListAsync(search: "edit")).Select(r => r.Name));
        Assert.True(await roles.DeleteAsync(admin.Id.ToString()));
        Assert.Null(await roles.GetByIdAsync(admin.Id.ToString()));
        Assert.False(await roles.UpdateAsync(admin));
    }

    [Fact]
    public async Task Users_are_stored_with_a_hashed_password_and_found_by_username_or_email()
    {
        var services = PlatformTestHost.Start();
        var users = services.GetRequiredService<UserService>();
        // The plain password goes in PasswordHash, and create stores a hash in its place that the
        // platform hasher can verify.
        var created = await users.CreateAsync(new User { Username = "ann", Email = "ann@shop.test", PasswordHash = "s3cret!" });
        await users.CreateAsync(new User { Username = "bob", Email = "bob@shop.test", PasswordHash = "other" });

        var stored = await users.GetByUsernameAsync("ann");
        Assert.NotEqual("s3cret!", stored.PasswordHash);
        Assert.True(services.GetRequiredService<IPasswordHasher>().VerifyPassword("s3cret!", stored.PasswordHash));
        Assert.Equal(created.Id, (await users.GetByEmailAsync("ann@shop.test")).Id);
        // The search term is matched against the email and ignores case.
        Assert.Equal(["bob"], (await users.ListAsync(search: "BOB@")).Select(u => u.Username));

        stored.Email = "ann@new.test";
        Assert.True(await users.UpdateAsync(stored));
        Assert.Equal("ann", (await users.GetByIdAsync(created.Id.ToString())).Username);
        // After the email changes, lookup by the old email finds nothing.
        Assert.Null(await users.GetByEmailAsync("ann@shop.test"));
        Assert.True(await users.DeleteAsync(created.Id.ToString()));
        Assert.Null(await users.GetByUsernameAsync("ann"));
    }

    [Fact]
    public async Task Categories_are_paged_searched_counted_updated_and_deleted()
    {
        var categories = PlatformTestHost.Start().GetRequiredService<CategoryService>();
        var shoes = await categories.CreateAsync(new Category { Name = "Shoes" });
        await categories.CreateAsync(new Category { Name = "Shirts" });
        await categories.CreateAsync(new Category { Name = "Hats" });

        // Page 2 with size 2 holds only the third category created, so paging follows creation
        // order, not name order.
        Assert.Equal(["Hats"], (await categories.ListAsync(2, 2)).Select(c => c.Name));
        // The lower-case term matches both names starting with "Sh", so the count ignores case.
        Assert.Equal(2, await categories.CountAsync("sh"));
        Assert.Equal(3, await categories.CountAsync());

        shoes!.Name = "Boots";
        Assert.True(await categories.UpdateAsync(shoes));
        Assert.Equal("Boots", (await categories.GetByIdAsync(shoes.Id.ToString()))!.Name);
        Assert.True(await categories.DeleteAsync(shoes.Id.ToString()));
        // The renamed and then deleted category no longer matches, so only one name is left.
        Assert.Equal(["Shirts"], (await categories.ListAsync(search: "sh")).Select(c => c.Name));
    }
}
