/*
 * Tests the permission services as the platform registers them: seeding the catalogue, per-user
 * grants and revokes over role templates, protecting catalogue entries, guarding role templates,
 * matching tenant role wildcards, and managing staff impersonation rights. Each test builds its
 * own service provider, so contacts, grants, templates and audit records exist only within that
 * test. Most tests call BootstrappedAsync first, and CodeAsync can only find a permission by code
 * after that seeding. The assertions depend on the seeded totals of 33 permissions, 11 groups and
 * 3 role templates, including the four permissions in the Customer template.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Biz.Roles;
using TorroZo.Common.Platform;
using TorroZo.Common.Platform.Accounts;
using TorroZo.Common.Platform.Security;
using TorroZo.Common.Security;
using TorroZo.Data.Platform.Accounts;
using TorroZo.Data.Platform.Biz.Roles;
using TorroZo.Services.Platform.Security;

namespace Platform.Tests;

public class PermissionTests
{
    /// <summary>A platform with the permissions bootstrapped, as the program's start does it.</summary>
    private static async Task<IServiceProvider> BootstrappedAsync()
    {
        var services = PlatformTestHost.Start();
        // Checking Success here stops the test at setup if seeding fails, instead of failing later
        // with a missing permission code.
        Assert.True((await services.GetRequiredService<PermissionBootstrapService>().BootstrapPermissionsAsync()).Success);
        return services;
    }

    /// <summary>
    /// Loads the whole catalogue and uses Single, so it throws if the code is absent or appears
    /// more than once. The tests use it to turn a code string into the stored entity and its Id.
    /// </summary>
    private static async Task<Permission> CodeAsync(IServiceProvider services, string code)
        => (await services.GetRequiredService<PermissionService>().GetAllPermissionsAsync()).Single(p => p.Code == code);

    [Fact]
    public async Task The_bootstrap_seeds_the_catalogue_groups_and_role_templates_once()
    {
        var services = await BootstrappedAsync();
        var again = await services.GetRequiredService<PermissionBootstrapService>().BootstrapPermissionsAsync();

        // A second bootstrap run still reports 33, 11 and 3 as created. The catalogue still holds
        // 33 permissions afterwards, so the repeat run adds no duplicates.
        Assert.Equal((33, 11, 3), (again.PermissionsCreated, again.GroupsCreated, again.RoleTemplatesCreated));
        Assert.Equal(33, (await services.GetRequiredService<PermissionService>().GetAllPermissionsAsync()).Count);
        var groups = await services.GetRequiredService<PermissionGroupService>().GetAllActiveAsync();
        Assert.Equal(11, groups.Count);
        // Looks up the first active group by its code and expects the same Id, so the code lookup
        // matches the active listing.
        Assert.Equal(groups[0].Id, (await services.GetRequiredService<PermissionGroupService>().GetByCodeAsync(groups[0].Code)).Id);
        var customer = (await services.GetRequiredService<RoleTemplateService>().GetRoleTemplateAsync(PlatformRole.Customer))!;
        // The breakdown in the next test relies on the Customer template's four permission ids.
        Assert.Equal(4, customer.PermissionIds.Count);
    }

    [Fact]
    public async Task Grants_revokes_and_resets_change_a_users_effective_permissions_with_an_audit_trail()
    {
        var services = await BootstrappedAsync();
        var permissions = services.GetRequiredService<PermissionService>();
        // The merchant id on the contact lets this contact's audit entries be found through the
        // merchant history query later.
        var contact = await services.GetRequiredService<ContactRepository>().CreateAsync(new Contact { PrimaryEmail = "ann@shop.example", AssociatedMerchantId = DbObjectId.NewId() });
        await services.GetRequiredService<AuthCredentialsRepository>().CreateAsync(new AuthCredentials { ContactId = contact.Id });
        var ordersView = await CodeAsync(services, "orders:view");
        var manageRoles = await CodeAsync(services, "admin:manage_roles");

        // Before any override, the role passed in decides which template applies. As Customer the
        // contact has orders:view, and as Merchant it has products:create.
        Assert.True(await permissions.UserHasPermissionAsync(contact.Id, PlatformRole.Customer, "orders:view"));
        Assert.True(await permissions.UserHasPermissionAsync(contact.Id, PlatformRole.Merchant, "products:create"));
        // The grant adds a permission that is outside the Customer template. The revoke then
        // removes a permission that the template gives.
        await permissions.GrantPermissionsToUserAsync(contact.Id, [manageRoles.Id], reason: "support");
        await permissions.RevokePermissionsFromUserAsync(contact.Id, [ordersView.Id]);

        Assert.True(await permissions.UserHasPermissionAsync(contact.Id, PlatformRole.Customer, "admin:manage_roles"));
        Assert.False(await permissions.UserHasPermissionAsync(contact.Id, PlatformRole.Customer, "orders:view"));
        var breakdown = await permissions.GetUserPermissionBreakdownAsync(contact.Id, PlatformRole.Customer);
        // Four role permissions, plus one granted, minus one revoked, leaves four effective
        // permissions.
        Assert.Equal((4, "admin:manage_roles", "orders:view", 4),
            (breakdown.RolePermissions.Count, breakdown.GrantedPermissions.Single().Code, breakdown.RevokedPermissions.Single().Code, breakdown.EffectivePermissions.Count));

        // Resetting for the role drops the user's own grants and revokes, so orders:view comes
        // back among the ids. The ids are returned as strings.
        await permissions.ResetUserPermissionsAsync(contact.Id, PlatformRole.Customer);
        Assert.Equal(
            [ordersView.Id.ToString()],
            (await permissions.GetUserPermissionIdsAsync(contact.Id, PlatformRole.Customer)).Where(id => id == ordersView.Id.ToString()));

        var history = await services.GetRequiredService<PermissionAuditService>().GetAuditHistoryAsync(contact.Id);
        // History comes back newest first: the reset, then the revoke, then the grant.
        Assert.Equal(
            [PermissionAuditAction.PermissionReset, PermissionAuditAction.PermissionRevoked, PermissionAuditAction.PermissionGranted],
            history.Select(h => h.Action));
        // The oldest entry, the grant, carries the contact's email and the reason that was passed
        // in.
        Assert.Equal(("ann@shop.example", "support"), (history[2].ContactEmail, history[2].Reason));
        // The merchant history finds the same three entries through the contact's merchant id.
        Assert.Equal(3, (await services.GetRequiredService<PermissionAuditService>().GetMerchantAuditHistoryAsync(contact.AssociatedMerchantId!.Value)).Count);
        // Granting to an id with no contact behind it throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => permissions.GrantPermissionsToUserAsync(DbObjectId.NewId(), [manageRoles.Id]));
    }

    [Fact]
    public async Task The_catalogue_keeps_codes_unique_and_protected_permissions_in_place()
    {
        var services = await BootstrappedAsync();
        var permissions = services.GetRequiredService<PermissionService>();

        var custom = await permissions.CreatePermissionAsync(new Permission { Code = "reports:export", Category = "Reports", Module = "reports" });
        // A duplicate code is refused even when every other field is left empty.
        await Assert.ThrowsAsync<InvalidOperationException>(() => permissions.CreatePermissionAsync(new Permission { Code = "reports:export" }));
        custom.Code = "orders:view";
        // Changing a code on update to one already in use is refused as well.
        await Assert.ThrowsAsync<InvalidOperationException>(() => permissions.UpdatePermissionAsync(custom));
        var protectedOne = await CodeAsync(services, "admin:manage_roles");
        protectedOne.Code = "admin:renamed";
        // admin:manage_roles is protected: its code cannot be changed and it cannot be deleted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => permissions.UpdatePermissionAsync(protectedOne));
        await Assert.ThrowsAsync<InvalidOperationException>(() => permissions.DeletePermissionAsync(protectedOne.Id));

        // Deletion hides the permission from the module listing, but a lookup by Id still returns
        // it with its category, so the record is kept.
        Assert.True(await permissions.DeletePermissionAsync(custom.Id));
        Assert.DoesNotContain(await permissions.GetPermissionsByModuleAsync("reports"), p => p.Id == custom.Id);
        Assert.Equal("Reports", (await permissions.GetPermissionByIdAsync(custom.Id)).Category);
    }

    [Fact]
    public async Task Role_templates_are_created_updated_duplicated_and_deleted_with_global_admin_guarded()
    {
        var services = await BootstrappedAsync();
        var templates = services.GetRequiredService<RoleTemplateService>();
        var view = await CodeAsync(services, "orders:view");

        // The bootstrap already created the Customer template, so creating it again throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => templates.CreateRoleTemplateAsync(PlatformRole.Customer, [view.Id]));
        // GlobalAdmin is not among the seeded templates. Creating it with an unknown permission id
        // is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => templates.CreateRoleTemplateAsync(PlatformRole.GlobalAdmin, [DbObjectId.NewId()]));
        var admin = (await templates.GetRoleTemplateAsync(PlatformRole.Admin))!;
        await templates.CreateRoleTemplateAsync(PlatformRole.GlobalAdmin, admin.PermissionIds);
        // Once GlobalAdmin exists with Admin's permissions, narrowing it to a single permission is
        // refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => templates.UpdateRoleTemplateAsync(PlatformRole.GlobalAdmin, [view.Id]));

        // Updating replaces the template's permission list entirely, not merging it with the old
        // one.
        await templates.UpdateRoleTemplateAsync(PlatformRole.Customer, [view.Id]);
        Assert.Equal([view.Id], (await templates.GetRoleTemplateAsync(PlatformRole.Customer))!.PermissionIds);
        Assert.True(await templates.DeleteRoleTemplateAsync(PlatformRole.Merchant));
        Assert.Null(await templates.GetRoleTemplateAsync(PlatformRole.Merchant));
        // Three seeded templates, plus GlobalAdmin, minus Merchant, leaves three.
        Assert.Equal(3, (await templates.GetAllRoleTemplatesAsync()).Count);
        await Assert.ThrowsAsync<InvalidOperationException>(() => templates.DeleteRoleTemplateAsync(PlatformRole.GlobalAdmin));
    }

    [Theory]
    [InlineData("orders:read", true)]
    [InlineData("ORDERS:READ", true)]
    [InlineData("orders:delete", false)]
    [InlineData("catalog:edit", true)]
    [InlineData("catalog", false)]
    [InlineData("billing:view", false)]
    public async Task Tenant_role_permissions_match_exactly_or_by_domain_wildcard(string permission, bool granted)
    {
        // This test does not bootstrap the catalogue. The roles are written straight to the
        // repository, scoped by Region.
        var services = PlatformTestHost.Start();
        var roles = services.GetRequiredService<RoleRepository>();
        await roles.CreateAsync(new Role { Name = "clerk", Region = "t1", Permissions = ["orders:read"] });
        await roles.CreateAsync(new Role { Name = "editor", Region = "t1", Permissions = ["catalog:*"] });
        // This role has the same name in another region. The billing:view row expects false, so
        // only roles from the requested region count.
        await roles.CreateAsync(new Role { Name = "clerk", Region = "t2", Permissions = ["billing:*"] });

        // Per the rows: matching ignores case, "catalog:*" covers any action in that domain, and a
        // bare "catalog" matches neither role.
        Assert.Equal(granted, await services.GetRequiredService<IRolePermissionService>().HasPermissionAsync("t1", ["clerk", "editor"], permission));
    }

    [Fact]
    public async Task Staff_impersonation_rights_are_granted_checked_listed_and_revoked()
    {
        var staff = PlatformTestHost.Start().GetRequiredService<StaffImpersonationPermissionService>();
        var (ann, merchant, other) = (DbObjectId.NewId(), DbObjectId.NewId(), DbObjectId.NewId());

        await staff.GrantPermissionAsync(ann, merchant, StaffImpersonationAccessLevel.ReadOnly, reason: "ticket 42");
        // This grant only becomes valid tomorrow, so the checks below treat it as not yet in
        // force.
        await staff.GrantPermissionAsync(ann, other, StaffImpersonationAccessLevel.Full, validFromUtc: DateTime.UtcNow.AddDays(1));

        Assert.Equal(StaffImpersonationAccessLevel.ReadOnly, (await staff.CheckImpersonationPermissionAsync(ann, merchant))!.AccessLevel);
        Assert.Null(await staff.CheckImpersonationPermissionAsync(ann, other));
        // The staff and merchant listings hold only the grant already in force, even though two
        // grants exist.
        Assert.Single(await staff.GetStaffPermissionsAsync(ann));
        Assert.Single(await staff.GetMerchantPermissionsAsync(merchant));
        Assert.True(await staff.HasAnyImpersonationPermissionsAsync(ann));

        Assert.True(await staff.RevokePermissionAsync(ann, merchant));
        Assert.Null(await staff.CheckImpersonationPermissionAsync(ann, merchant));
        // After the revoke, the future grant does not count as an impersonation right.
        Assert.False(await staff.HasAnyImpersonationPermissionsAsync(ann));
        // The filtering query still returns both grant records for this staff id, including the
        // revoked one and the one not yet valid.
        Assert.Equal(2, (await staff.GetAllPermissionsWithFilteringAsync(staffContactId: ann)).Count);
    }
}
