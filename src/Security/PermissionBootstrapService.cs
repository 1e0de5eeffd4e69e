/*
 * Seeds the permission model from a fixed catalogue written in code. It builds the permission
 * definitions, upserts each one by code, groups the stored permissions by category into permission
 * groups, and writes one permission template for each of the Admin, Merchant and Customer roles.
 * BootstrapPermissionsAsync is the only public method and calls the private steps in a fixed
 * order. That order matters because groups and templates are built from the Ids on the objects
 * returned by the permission upserts, not from the definitions. Every write is an upsert keyed by
 * code or by role. Failures are caught and reported through PermissionBootstrapResult instead of
 * being thrown to the caller.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Platform.Security;
using TorroZo.Data.Platform.Security;

namespace TorroZo.Services.Platform.Security;

/// <summary>
///     Service for bootstrapping default permissions during system initialization
///     This service creates all manual permissions, organizes them into groups,
///     and seeds role templates for global roles (Admin, Merchant, Customer)
/// </summary>
public class PermissionBootstrapService : IOEliteService
{
    /// <summary>
    /// The shown code assigns these repositories only in the constructor and uses them in the
    /// private steps: permissions in step 2, groups in step 3, and role templates in step 4 plus
    /// the final template count.
    /// </summary>
    private PermissionRepository _permissionRepository;
    /// <summary>
    /// Used only by OrganizeIntoGroupsAsync, once for each distinct permission category.
    /// </summary>
    private PermissionGroupRepository _permissionGroupRepository;
    /// <summary>
    /// Written by SeedRoleTemplatesAsync and queried again afterwards in BootstrapPermissionsAsync
    /// to fill RoleTemplatesCreated.
    /// </summary>
    private RolePermissionTemplateRepository _roleTemplateRepository;

    /// <summary>
    /// Besides being exposed through the property below, this config provides the LogInformation
    /// and LogError calls that trace every step of a bootstrap run.
    /// </summary>
    readonly PlatformAppConfig _platformAppConfig;

    /// <summary>
    /// Stores the injected config and repositories as given. No database work runs until
    /// BootstrapPermissionsAsync is called.
    /// </summary>
    public PermissionBootstrapService(
        PlatformAppConfig platformAppConfig,
        PermissionRepository permissionRepo,
        PermissionGroupRepository permissionGroupRepo,
        RolePermissionTemplateRepository roleTemplateRepo)
    {
        _permissionRepository = permissionRepo;
        _permissionGroupRepository = permissionGroupRepo;
        _roleTemplateRepository = roleTemplateRepo;
        _platformAppConfig = platformAppConfig;
    }

    /// <summary>
    /// Exposes the same config instance that the service logs through.
    /// </summary>
    public PlatformAppConfig platformAppConfig => _platformAppConfig;

    /// <summary>
    ///     Bootstrap all manual permissions into the database
    ///     This is idempotent - can be run multiple times safely
    /// </summary>
    /// <returns>Bootstrap result with statistics</returns>
    public async Task<PermissionBootstrapResult> BootstrapPermissionsAsync(bool overwriteExisting = false)
    {
        // The start and end banners bracket the step logs so one run can be picked out of the log.
        // The end banner is written only when all four steps succeed; a failed run ends with the
        // LogError line instead.
        _platformAppConfig.LogInformation("==================== PERMISSION BOOTSTRAP START ====================");
        // Created before the try block so a failure still returns a result object. Its Success
        // flag stays false until the last step completes.
        var result = new PermissionBootstrapResult();

        // An exception from any step jumps to the catch below and ends the run there. Permissions
        // or groups already upserted are not undone by this method, and counts already set on
        // result keep their values.
        try
        {
            // Step 1: Load all manual permissions
            _platformAppConfig.LogInformation("Step 1: Loading manual permission definitions...");
            // Builds a fresh list on each call. With the current catalogue this loads 33
            // permissions.
            var allPermissions = this.GetManualPermissionDefinitions();
            _platformAppConfig.LogInformation($"Loaded {allPermissions.Count} manual permissions");

            // Step 2: Upsert permissions to database
            _platformAppConfig.LogInformation("Step 2: Upserting permissions to database...");
            // Holds the objects returned by the repository rather than the definitions. The later
            // steps read each permission's Id from these returned objects, and the definitions do
            // not set an Id themselves.
            var createdPermissions = new List<Permission>();

            // Upserts run one at a time in definition order. As a result, createdPermissions keeps
            // the catalogue order, which group SortOrder and group icon choice depend on.
            foreach (var permission in allPermissions)
            {
                // Awaited inside the loop, so an exception on one definition stops the loop. The
                // definitions after it are not written in this run, and step 3 never starts.
                var upserted = await _permissionRepository.UpsertByCodeAsync(permission);
                createdPermissions.Add(upserted);
            }

            // Counts every upsert call that returned, whether the permission was new or already
            // stored. On a successful run it equals the definition count, 33, rather than the
            // number of newly inserted rows.
            result.PermissionsCreated = createdPermissions.Count;
            _platformAppConfig.LogInformation($"Upserted {result.PermissionsCreated} permissions");

            // Step 3: Organize permissions into groups by category
            _platformAppConfig.LogInformation("Step 3: Creating permission groups...");
            // Must follow step 2, because each group lists permission Ids, and those exist only on
            // the upserted objects.
            var groups = await this.OrganizeIntoGroupsAsync(createdPermissions);
            // With the current catalogue this is 11: one group per distinct Category value,
            // counted from what the group upserts return.
            result.GroupsCreated = groups.Count;
            _platformAppConfig.LogInformation($"Created {result.GroupsCreated} permission groups");

            // Step 4: Seed role templates
            _platformAppConfig.LogInformation("Step 4: Seeding role templates...");
            // Also receives the upserted list, so template permission Ids match the stored
            // permissions. This includes Ids for permissions that already existed before this run.
            await this.SeedRoleTemplatesAsync(createdPermissions);
            // This reports the active templates stored once seeding is done.
            result.RoleTemplatesCreated = (await _roleTemplateRepository.GetAllActiveAsync()).Count;
            // The logged number is the repository query result from the line above. It does not
            // count the three upserts, so it need not be three.
            _platformAppConfig.LogInformation($"Seeded {result.RoleTemplatesCreated} role templates");

            // Reached only when all four steps finish without throwing.
            result.Success = true;
            _platformAppConfig.LogInformation("==================== PERMISSION BOOTSTRAP COMPLETE ====================");
        }
        catch (Exception ex)
        {
            // Success is already false by default; setting it here keeps the failure path
            // explicit.
            result.Success = false;
            // Error keeps only the message text. The full exception, including its stack trace,
            // goes to LogError on the next line.
            result.Error = ex.Message;
            _platformAppConfig.LogError($"Permission bootstrap failed: {ex.Message}", ex);
        }

        // Failures are reported through the result rather than thrown, so callers must check
        // Success. Counts set before a failure are still present. For example, PermissionsCreated
        // stays 33 if grouping in step 3 throws.
        return result;
    }

    /// <summary>
    ///     Define all manual permissions that exist in the system
    /// </summary>
    private List<Permission> GetManualPermissionDefinitions()
    {
        // Catalogue of every permission the bootstrap writes: 33 entries across 11 categories.
        // Codes follow a prefix:action pattern, and the prefix is used later:
        // SeedRoleTemplatesAsync keeps admin: and system: codes out of the Merchant template and
        // picks Customer entries by exact code. Entry order matters for groups as well. The first
        // entry of each category supplies that group's icon, and the order in which categories
        // first appear sets group SortOrder. Permission SortOrder steps by 10 within a category
        // and starts each category on a new hundred: 10 to 40 for administration, 100 for
        // dashboard, up to 1010 for profile.
        return new List<Permission>
        {
            // ===== System Administration Permissions =====
            new Permission
            {
                // The four administration entries are all system protected and assignment
                // protected, but only the first two also set IsCodeProtected. system:bootstrap
                // belongs to the admin module despite its system: prefix. In 9 of the 11
                // categories the first entry carries a routePattern in Metadata. Every entry
                // carries icon, i18n_key and i18n_description_key.
                Code = "admin:manage_permissions",
                DisplayName = "Manage Permissions",
                Description = "Create, update, and delete permission definitions",
                Category = "System Administration",
                Module = "admin",                
                ProtectionLevel = PermissionProtectionLevel.SystemProtected,
                IsSystemProtected = true,
                IsCodeProtected = true,
                IsAssignmentProtected = true,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "shield" },
                    { "i18n_key", "permissions.admin.manage_permissions" },
                    { "i18n_description_key", "permissions.admin.manage_permissions.description" }
                },
                SortOrder = 10
            },
            new Permission
            {
                Code = "admin:manage_roles",
                DisplayName = "Manage Roles",
                Description = "Configure role permission templates",
                Category = "System Administration",
                Module = "admin",                
                ProtectionLevel = PermissionProtectionLevel.SystemProtected,
                IsSystemProtected = true,
                IsCodeProtected = true,
                IsAssignmentProtected = true,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "user-shield" },
                    { "i18n_key", "permissions.admin.manage_roles" },
                    { "i18n_description_key", "permissions.admin.manage_roles.description" }
                },
                SortOrder = 20
            },
            new Permission
            {
                Code = "admin:view_all",
                DisplayName = "View All DataConfig",
                Description = "Bypass tenant restrictions and view all system data",
                Category = "System Administration",
                Module = "admin",                
                ProtectionLevel = PermissionProtectionLevel.SystemProtected,
                IsSystemProtected = true,
                IsAssignmentProtected = true,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "eye" },
                    { "i18n_key", "permissions.admin.view_all" },
                    { "i18n_description_key", "permissions.admin.view_all.description" }
                },
                SortOrder = 30
            },
            new Permission
            {
                Code = "system:bootstrap",
                DisplayName = "Bootstrap System",
                Description = "Re-run permission bootstrap and seeding",
                Category = "System Administration",
                Module = "admin",
                
                ProtectionLevel = PermissionProtectionLevel.SystemProtected,
                IsSystemProtected = true,
                IsAssignmentProtected = true,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "refresh-cw" },
                    { "i18n_key", "permissions.system.bootstrap" },
                    { "i18n_description_key", "permissions.system.bootstrap.description" }
                },
                SortOrder = 40
            },

            // ===== Dashboard Permissions =====
            new Permission
            {
                Code = "dashboard:view",
                DisplayName = "View Dashboard",
                Description = "Access main dashboard and analytics",
                Category = "Dashboard",
                Module = "core",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "routePattern", "/dashboards/**" },
                    { "icon", "dashboard" },
                    { "i18n_key", "permissions.dashboard.view" },
                    { "i18n_description_key", "permissions.dashboard.view.description" }
                },
                SortOrder = 100
            },
            new Permission
            {
                Code = "dashboard:edit",
                DisplayName = "Edit Dashboard",
                Description = "Customize dashboard widgets and layouts",
                Category = "Dashboard",
                Module = "core",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "edit" },
                    { "i18n_key", "permissions.dashboard.edit" },
                    { "i18n_description_key", "permissions.dashboard.edit.description" }
                },
                SortOrder = 110
            },

            // ===== Product Management Permissions =====
            new Permission
            {
                Code = "products:view",
                DisplayName = "View Products",
                Description = "View product catalog and details",
                Category = "Products",
                Module = "ecommerce",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "routePattern", "/apps/ecommerce/products/**" },
                    { "icon", "package" },
                    { "i18n_key", "permissions.products.view" },
                    { "i18n_description_key", "permissions.products.view.description" }
                },
                SortOrder = 200
            },
            new Permission
            {
                Code = "products:create",
                DisplayName = "Create Products",
                Description = "Add new products to catalog",
                Category = "Products",
                Module = "ecommerce",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "plus-circle" },
                    { "i18n_key", "permissions.products.create" },
                    { "i18n_description_key", "permissions.products.create.description" }
                },
                SortOrder = 210
            },
            new Permission
            {
                Code = "products:edit",
                DisplayName = "Edit Products",
                Description = "Modify existing product information",
                Category = "Products",
                Module = "ecommerce",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "edit" },
                    { "i18n_key", "permissions.products.edit" },
                    { "i18n_description_key", "permissions.products.edit.description" }
                },
                SortOrder = 220
            },
            new Permission
            {
                Code = "products:delete",
                DisplayName = "Delete Products",
                Description = "Remove products from catalog",
                Category = "Products",
                Module = "ecommerce",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "trash" },
                    { "i18n_key", "permissions.products.delete" },
                    { "i18n_description_key", "permissions.products.delete.description" }
                },
                SortOrder = 230
            },

            // ===== Inventory Management Permissions =====
            new Permission
            {
                Code = "inventory:manage",
                DisplayName = "Manage Inventory",
                Description = "Manage stock levels and inventory operations",
                Category = "Inventory",
                Module = "ecommerce",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "routePattern", "/inventory/**" },
                    { "icon", "warehouse" },
                    { "i18n_key", "permissions.inventory.manage" },
                    { "i18n_description_key", "permissions.inventory.manage.description" }
                },
                SortOrder = 300
            },

            // ===== Customer Management Permissions =====
            new Permission
            {
                Code = "customers:view",
                DisplayName = "View Customers",
                Description = "View customer list and details",
                Category = "Customers",
                Module = "ecommerce",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "routePattern", "/apps/ecommerce/customers/**" },
                    { "icon", "users" },
                    { "i18n_key", "permissions.customers.view" },
                    { "i18n_description_key", "permissions.customers.view.description" }
                },
                SortOrder = 400
            },
            new Permission
            {
                Code = "customers:create",
                DisplayName = "Create Customers",
                Description = "Add new customers",
                Category = "Customers",
                Module = "ecommerce",
                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "user-plus" },
                    { "i18n_key", "permissions.customers.create" },
                    { "i18n_description_key", "permissions.customers.create.description" }
                },
                SortOrder = 410
            },
            new Permission
            {
                Code = "customers:edit",
                DisplayName = "Edit Customers",
                Description = "Modify customer information",
                Category = "Customers",
                Module = "ecommerce",
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "user-edit" },
                    { "i18n_key", "permissions.customers.edit" },
                    { "i18n_description_key", "permissions.customers.edit.description" }
                },
                SortOrder = 420
            },
            new Permission
            {
                Code = "customers:delete",
                DisplayName = "Delete Customers",
                Description = "Remove customers",
                Category = "Customers",
                Module = "ecommerce",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "user-minus" },
                    { "i18n_key", "permissions.customers.delete" },
                    { "i18n_description_key", "permissions.customers.delete.description" }
                },
                SortOrder = 430
            },

            // ===== Order Management Permissions =====
            new Permission
            {
                Code = "orders:view",
                DisplayName = "View Orders",
                Description = "View order list and details",
                Category = "Orders",
                Module = "ecommerce",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "routePattern", "/apps/ecommerce/orders/**" },
                    { "icon", "shopping-cart" },
                    { "i18n_key", "permissions.orders.view" },
                    { "i18n_description_key", "permissions.orders.view.description" }
                },
                SortOrder = 500
            },
            new Permission
            {
                Code = "orders:create",
                DisplayName = "Create Orders",
                Description = "Create new orders",
                Category = "Orders",
                Module = "ecommerce",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "plus-circle" },
                    { "i18n_key", "permissions.orders.create" },
                    { "i18n_description_key", "permissions.orders.create.description" }
                },
                SortOrder = 510
            },
            new Permission
            {
                Code = "orders:edit",
                DisplayName = "Edit Orders",
                Description = "Modify order information",
                Category = "Orders",
                Module = "ecommerce",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "edit" },
                    { "i18n_key", "permissions.orders.edit" },
                    { "i18n_description_key", "permissions.orders.edit.description" }
                },
                SortOrder = 520
            },
            new Permission
            {
                Code = "orders:delete",
                DisplayName = "Delete Orders",
                Description = "Cancel or delete orders",
                Category = "Orders",
                Module = "ecommerce",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "x-circle" },
                    { "i18n_key", "permissions.orders.delete" },
                    { "i18n_description_key", "permissions.orders.delete.description" }
                },
                SortOrder = 530
            },
            new Permission
            {
                Code = "orders:fulfill",
                DisplayName = "Fulfill Orders",
                Description = "Process and fulfill orders",
                Category = "Orders",
                Module = "ecommerce",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "check-circle" },
                    { "i18n_key", "permissions.orders.fulfill" },
                    { "i18n_description_key", "permissions.orders.fulfill.description" }
                },
                SortOrder = 540
            },
            new Permission
            {
                Code = "orders:refund",
                DisplayName = "Refund Orders",
                Description = "Issue refunds for orders",
                Category = "Orders",
                Module = "ecommerce",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "rotate-ccw" },
                    { "i18n_key", "permissions.orders.refund" },
                    { "i18n_description_key", "permissions.orders.refund.description" }
                },
                SortOrder = 550
            },

            // ===== Marketing Permissions =====
            new Permission
            {
                Code = "marketing:view",
                DisplayName = "View Marketing",
                Description = "View marketing campaigns and promotions",
                Category = "Marketing",
                Module = "marketing",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "routePattern", "/apps/ecommerce/marketing/**" },
                    { "icon", "megaphone" },
                    { "i18n_key", "permissions.marketing.view" },
                    { "i18n_description_key", "permissions.marketing.view.description" }
                },
                SortOrder = 600
            },
            new Permission
            {
                Code = "marketing:create",
                DisplayName = "Create Campaigns",
                Description = "Create marketing campaigns",
                Category = "Marketing",
                Module = "marketing",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "plus-circle" },
                    { "i18n_key", "permissions.marketing.create" },
                    { "i18n_description_key", "permissions.marketing.create.description" }
                },
                SortOrder = 610
            },
            new Permission
            {
                Code = "marketing:edit",
                DisplayName = "Edit Campaigns",
                Description = "Modify marketing campaigns",
                Category = "Marketing",
                Module = "marketing",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "edit" },
                    { "i18n_key", "permissions.marketing.edit" },
                    { "i18n_description_key", "permissions.marketing.edit.description" }
                },
                SortOrder = 620
            },
            new Permission
            {
                Code = "marketing:delete",
                DisplayName = "Delete Campaigns",
                Description = "Remove marketing campaigns",
                Category = "Marketing",
                Module = "marketing",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "trash" },
                    { "i18n_key", "permissions.marketing.delete" },
                    { "i18n_description_key", "permissions.marketing.delete.description" }
                },
                SortOrder = 630
            },

            // ===== Finance Permissions =====
            new Permission
            {
                Code = "finance:view",
                DisplayName = "View Finance",
                Description = "View financial data and reports",
                Category = "Finance",
                Module = "finance",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "routePattern", "/finance/**" },
                    { "icon", "dollar-sign" },
                    { "i18n_key", "permissions.finance.view" },
                    { "i18n_description_key", "permissions.finance.view.description" }
                },
                SortOrder = 700
            },
            new Permission
            {
                Code = "finance:edit",
                DisplayName = "Edit Finance",
                Description = "Modify financial data",
                Category = "Finance",
                Module = "finance",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "edit" },
                    { "i18n_key", "permissions.finance.edit" },
                    { "i18n_description_key", "permissions.finance.edit.description" }
                },
                SortOrder = 710
            },
            new Permission
            {
                Code = "transactions:view",
                DisplayName = "View Transactions",
                Description = "View transaction history",
                Category = "Finance",
                Module = "finance",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "list" },
                    { "i18n_key", "permissions.transactions.view" },
                    { "i18n_description_key", "permissions.transactions.view.description" }
                },
                SortOrder = 720
            },

            // ===== Settings Permissions =====
            new Permission
            {
                Code = "settings:view",
                DisplayName = "View Settings",
                Description = "View system and merchant settings",
                Category = "Settings",
                Module = "core",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "routePattern", "/system/**" },
                    { "icon", "settings" },
                    { "i18n_key", "permissions.settings.view" },
                    { "i18n_description_key", "permissions.settings.view.description" }
                },
                SortOrder = 800
            },
            new Permission
            {
                Code = "settings:edit",
                DisplayName = "Edit Settings",
                Description = "Modify system and merchant settings",
                Category = "Settings",
                Module = "core",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "edit" },
                    { "i18n_key", "permissions.settings.edit" },
                    { "i18n_description_key", "permissions.settings.edit.description" }
                },
                SortOrder = 810
            },

            // ===== User Management Permissions =====
            new Permission
            {
                Code = "users:manage",
                DisplayName = "Manage Users",
                Description = "Manage user accounts and permissions",
                Category = "User Management",
                Module = "core",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "routePattern", "/apps/user/**" },
                    { "icon", "user-cog" },
                    { "i18n_key", "permissions.users.manage" },
                    { "i18n_description_key", "permissions.users.manage.description" }
                },
                SortOrder = 900
            },

            // ===== Profile Permissions =====
            new Permission
            {
                Code = "profile:view",
                DisplayName = "View Profile",
                Description = "View own profile information",
                Category = "Profile",
                Module = "core",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "user" },
                    { "i18n_key", "permissions.profile.view" },
                    { "i18n_description_key", "permissions.profile.view.description" }
                },
                SortOrder = 1000
            },
            new Permission
            {
                Code = "profile:edit",
                DisplayName = "Edit Profile",
                Description = "Edit own profile information",
                Category = "Profile",
                Module = "core",                
                ProtectionLevel = PermissionProtectionLevel.PublicAssignable,
                Metadata = new Dictionary<string, object>
                {
                    { "icon", "user-edit" },
                    { "i18n_key", "permissions.profile.edit" },
                    { "i18n_description_key", "permissions.profile.edit.description" }
                },
                SortOrder = 1010
            }
        };
    }

    /// <summary>
    ///     Organize permissions into logical groups by category
    /// </summary>
    private async Task<List<PermissionGroup>> OrganizeIntoGroupsAsync(List<Permission> permissions)
    {
        // GroupBy yields categories in the order they first appear, so Select's index gives System
        // Administration SortOrder 0, Dashboard 10, and so on up to Profile at 100. Code
        // lowercases the category name and replaces spaces with underscores, so "User Management"
        // becomes "user_management". Icon comes from the first permission in the category, so
        // System Administration gets "shield" from admin:manage_permissions. If that first
        // permission has no icon key, Icon is null even when later permissions in the same
        // category have one.
        var groupedByCategory = permissions
            .GroupBy(p => p.Category)
            .Select((g, index) => new PermissionGroup
            {
                Name = g.Key,
                Code = g.Key.ToLower().Replace(" ", "_"),
                Description = $"Permissions related to {g.Key}",                
                PermissionIds = g.Select(p => p.Id).ToList(),
                IsActive = true,
                SortOrder = index * 10,
                Icon = g.FirstOrDefault()?.Metadata.ContainsKey("icon") == true 
                    ? g.First().Metadata["icon"].ToString() 
                    : null
            })
            .ToList();

        // Groups are upserted one at a time. The objects returned by the repository are handed
        // back, not the ones built above.
        var createdGroups = new List<PermissionGroup>();
        foreach (var group in groupedByCategory)
        {
            // Renaming a Category produces a new group Code. This method neither removes nor
            // changes a group stored under an old Code, because it only upserts the codes it
            // builds.
            var upserted = await _permissionGroupRepository.UpsertByCodeAsync(group);
            // An exception here ends the loop, so later categories are not written and the
            // caller's catch reports the failure.
            createdGroups.Add(upserted);
        }

        // Its Count becomes GroupsCreated. Like the permission count, it includes groups that
        // already existed before this run.
        return createdGroups;
    }

    /// <summary>
    ///     Seed role templates for all platform roles
    /// </summary>
    private async Task SeedRoleTemplatesAsync(List<Permission> allPermissions)
    {
        // ===== Admin Role Template =====
        // Admin gets EVERYTHING
        var adminPermissionIds = allPermissions.Select(p => p.Id).ToList();

        // Admin receives the Id of every upserted permission: all 33 with the current catalogue. A
        // permission added to the catalogue therefore reaches Admin on the next run without
        // further changes here.
        await _roleTemplateRepository.UpsertByRoleAsync(new RolePermissionTemplate
        {
            Role = PlatformRole.Admin,
            PermissionIds = adminPermissionIds,
            Description = "Global administrator with full system access",            
            IsActive = true
        });

        // ===== Merchant Role Template =====
        // Merchant gets all business management permissions (not admin/system ones)
        var merchantPermissionCodes = allPermissions
            .Where(p => !p.Code.StartsWith("admin:") && !p.Code.StartsWith("system:"))
            .Select(p => p.Id)
            .ToList();

        // Merchant gets every Id whose Code does not begin with "admin:" or "system:", which is 29
        // of the 33 today; the three admin codes and system:bootstrap are left out. A new
        // permission reaches Merchant automatically unless its code uses one of those two
        // prefixes.
        await _roleTemplateRepository.UpsertByRoleAsync(new RolePermissionTemplate
        {
            Role = PlatformRole.Merchant,
            PermissionIds = merchantPermissionCodes,
            Description = "Merchant owner with full business management access",            
            IsActive = true
        });

        // ===== Customer Role Template =====
        // Customer gets limited self-service permissions
        var customerPermissionCodes = new List<string>
        {
            "dashboard:view",
            "orders:view",
            "profile:view",
            "profile:edit"
        };

        // Matches the four codes exactly against the upserted permissions. A listed code with no
        // matching definition is dropped without error, and the resulting Ids follow catalogue
        // order, not the order of the list above.
        var customerPermissionIds = allPermissions
            .Where(p => customerPermissionCodes.Contains(p.Code))
            .Select(p => p.Id)
            .ToList();

        // Written last. If the Admin or Merchant upsert throws, this call is skipped and
        // BootstrapPermissionsAsync reports the failure through its result.
        await _roleTemplateRepository.UpsertByRoleAsync(new RolePermissionTemplate
        {
            Role = PlatformRole.Customer,
            PermissionIds = customerPermissionIds,
            Description = "Customer with limited self-service access",            
            IsActive = true
        });
    }
}

/// <summary>
///     Result of permission bootstrap operation
/// </summary>
public class PermissionBootstrapResult
{
    /// <summary>
    /// Defaults to false, so a result stays unsuccessful unless BootstrapPermissionsAsync reaches
    /// the end of its try block.
    /// </summary>
    public bool Success { get; set; }
    /// <summary>
    /// Number of permission upserts that returned, counting records that already existed as well as
    /// new ones.
    /// </summary>
    public int PermissionsCreated { get; set; }
    /// <summary>
    /// Number of groups returned by the group upserts, one for each distinct category; it stays 0
    /// if the run fails before step 3 finishes.
    /// </summary>
    public int GroupsCreated { get; set; }
    /// <summary>
    /// Taken from the active-template query after seeding rather than from the three upserts, so it
    /// need not equal three.
    /// </summary>
    public int RoleTemplatesCreated { get; set; }
    /// <summary>
    /// Holds the exception message on failure. BootstrapPermissionsAsync never assigns it on
    /// success, so it keeps its default there.
    /// </summary>
    public string Error { get; set; }
}
