using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;
using TorroZo.Biz.Apex;
using TorroZo.Biz.Billing;
using TorroZo.Biz.Slm;
using TorroZo.Biz.Shipping;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Security;
using TorroZo.Data.Platform.Directory;
using TorroZo.Restme;
using TorroZo.Restme.Abstractions;
using TorroZo.Services.Platform.Accounts;
using TorroZo.Services.Platform.Biz;
using TorroZo.Services.Platform.Biz.Apex;
using TorroZo.Services.Platform.Biz.Orion;
using TorroZo.Services.Platform.Biz.Shipping;
using TorroZo.Services.Platform.Caching;
using TorroZo.Services.Platform.Communications;
using TorroZo.Services.Platform.Directory;
using TorroZo.Services.Platform.ProductFeeds.Taxonomy;
using TorroZo.Services.Platform.ProductFeeds;
using TorroZo.Services.Platform.Security.RateLimiting;
using TorroZo.Services.Platform.Security;
using TorroZo.Services.Platform.Slm;

namespace TorroZo.Services.Platform;

/// <summary>
/// The one registration of the platform, used by the program and by anything else that runs it.
/// </summary>
public static class PlatformServiceCollectionExtensions
{
    private static readonly Type[] ServiceMarkers = [typeof(IScopedService), typeof(ISingletonService), typeof(IOEliteService)];

    /// <summary>
    /// Registers the settings object, the data layer, the start-up checks and every class marked
    /// as a service (as itself and as each interface it implements).
    /// </summary>
    public static IServiceCollection AddPlatform(this IServiceCollection services, IConfiguration configuration)
    {
        var appConfig = new PlatformAppConfig
        {
            AuthConfig = configuration.GetSection("torrozo:auth").Get<AuthConfig>() ?? new AuthConfig(),
            DataConfig = new DataConfig { RedisConnectionString = configuration["torrozo:data:redis:platform"] },
            Slm = new SlmConfig
            {
                Sandbox = configuration.GetSection("nexus:slm:sandbox:ceilings").Get<SlmSandboxCeilings>() ?? new(),
                Activation = new SlmActivationChecklist
                {
                    Items = configuration.GetSection("nexus:slm:activation:checklist").Get<SlmChecklistItem[]>() ?? []
                },
                UnverifiedTtlDays = configuration.GetValue<int>("nexus:slm:unverifiedTtlDays")
            },
            OriginAuth = configuration.GetSection("nexus:originAuth").Get<OriginAuthConfig>() ?? new OriginAuthConfig(),
            JsonConfig = ToJson(configuration)?.ToJsonString()
        };
        appConfig.AuthConfig.JwtSecret ??= configuration["TORROZO_AUTH_JWT_SECRET"];
        services.AddSingleton(provider =>
            {
                appConfig.Logger = provider.GetRequiredService<ILoggerFactory>().CreateLogger("TorroZo.Platform");
                return appConfig;
            })
            .AddSingleton<BaseAppConfig>(provider => provider.GetRequiredService<PlatformAppConfig>())
            .AddSingleton<IAppConfig>(provider => provider.GetRequiredService<PlatformAppConfig>())
            .AddSingleton<ISlmConfigProvider>(provider => provider.GetRequiredService<PlatformAppConfig>())
            .AddSingleton<IOriginAuthConfigProvider>(provider => provider.GetRequiredService<PlatformAppConfig>())
            .AddSingleton(configuration.GetSection("billing").Get<BillingConfig>() ?? new BillingConfig())
            .AddSingleton(AuthenticationRateLimitOptionsFactory.Build(appConfig))
            .AddSingleton<ClientIpResolver>()
            .AddSingleton<AuthenticationRateLimiter>();

        var cacheOptions = configuration.GetSection("torrozo:cache").Get<CacheOptions>() ?? new CacheOptions();
        var cache = new RedisCacheProvider(appConfig.DataConfig.RedisConnectionString ?? string.Empty);
        var queue = new MemoryQueueProvider();
        services.AddSingleton(cacheOptions)
            .AddSingleton<IRestme>(appConfig.Queue = new RestmeProviders(
                ("default", cache), (cacheOptions.CacheProviderName, cache), ("default", queue),
                ("default", new MemoryColumnarProvider())))
            .AddSingleton<IQueueProvider>(queue);

        appConfig.RedisCache = new RestmeProviders(("default", cache));

        services.AddMemoryCache();
        services.AddSignalR();
        services.AddSingleton<IUserIdProvider, NotificationUserIdProvider>()
            .AddScoped(typeof(CategoryRepository<>))
            .AddScoped(typeof(CategoryService<>));

        services.AddHttpContextAccessor()
            .AddScoped<ITenantContext, HttpTenantContext>()
            .AddSingleton<IPasswordHasher, PasswordHasher>()
            .AddHostedService<SlmStartupValidator>()
            .AddHttpClient(StorefrontTokenValidator.HttpClientName,
                client => client.BaseAddress = appConfig.OriginAuth.BaseUrl is { Length: > 0 } url ? new Uri(url) : null);

        // Carrier APIs: each named client is sent to the base address its setting gives.
        foreach (var carrierApi in configuration.GetSection("torrozo:shipping:carrierApis").GetChildren())
            services.AddHttpClient(carrierApi.Key, client => client.BaseAddress = new Uri(carrierApi.Value!))
                .AddHttpMessageHandler(() => new CarrierBaseAddressHandler(new Uri(carrierApi.Value!)));
        services.AddScoped<IShippingProvider, DhlExpressShippingProvider>()
            .AddScoped<IShippingProvider, RoyalMailShippingProvider>();

        services.AddScoped<ISystemScope, HttpSystemScope>()
            .AddSingleton(configuration.GetSection("nexus:dataPlane").Get<DataPlaneOptions>() ?? new DataPlaneOptions())
            .AddHostedService<DataPlaneSchemaStartup>()
            .AddScoped<IProductFeedBillingService, ProductFeedBillingService>()
            .AddScoped<IPlatformTaxonomyService, PlatformTaxonomyService>()
            .AddHttpClient<IPlatformTaxonomyLoaderService, PlatformTaxonomyLoaderService>();

        // Omni-channel services that implement their interface without a marker.
        services.AddScoped<OmniChannel.IOeSterlingBillingService, OmniChannel.OeSterlingBillingService>()
            .AddScoped<OmniChannel.ISalesChannelService, OmniChannel.SalesChannelService>()
            .AddScoped<OmniChannel.ISalesChannelStockAllocationService, OmniChannel.SalesChannelStockAllocationService>();

        // Apex M2M: its settings (torrozo:apex), the client and the named HttpClient its calls go through,
        // and the run that re-drives queued payment setups.
        services.Configure<ApexIntegrationOptions>(configuration.GetSection("torrozo:apex"))
            .AddSingleton<IApexM2MClient, ApexM2MClient>()
            .AddHostedService<MerchantPaymentSetupResumeWorker>()
            .AddHttpClient("ApexM2M");

        // Sales, customer and marketing services that carry no service marker.
        foreach (var type in new[]
                 {
                     typeof(Biz.Sales.AdvancedInventoryService), typeof(Biz.Sales.OrderFulfillmentService),
                     typeof(Biz.Sales.PricingDiscountService), typeof(Biz.Sales.QuoteEstimateService),
                     typeof(Biz.Sales.ReturnsRefundsService), typeof(Biz.Sales.SupplierPurchaseOrderService),
                     typeof(Biz.Sales.WarehouseLocationService), typeof(Biz.Customers.CustomerSegmentationService),
                     typeof(Biz.Customers.CustomerSupportService), typeof(Biz.Customers.LoyaltyRewardsService),
                     typeof(Biz.Customers.ReviewRatingService), typeof(Biz.Marketing.ABTestingService),
                     typeof(Biz.Marketing.AnalyticsService), typeof(Biz.Marketing.ReferralProgramService)
                 })
            services.AddScoped(type);

        var marked = typeof(PlatformServiceCollectionExtensions).Assembly.GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false }
                        && ServiceMarkers.Any(m => m.IsAssignableFrom(t)));
        foreach (var type in marked)
        {
            var lifetime = typeof(ISingletonService).IsAssignableFrom(type) ? ServiceLifetime.Singleton : ServiceLifetime.Scoped;
            services.Add(new ServiceDescriptor(type, type, lifetime));
            foreach (var contract in type.GetInterfaces().Except(ServiceMarkers).Where(i => i.Namespace?.StartsWith("System") != true))
                services.Add(new ServiceDescriptor(contract, provider => provider.GetRequiredService(type), lifetime));
        }
        return services;
    }

    /// <summary>
    /// The program's request pipeline and the start-up work the code asks for.
    /// </summary>
    public static WebApplication UsePlatform(this WebApplication app)
    {
        app.UseMiddleware<ApiKeyMiddleware>();

        using var scope = app.Services.CreateScope();
        var bootstrap = scope.ServiceProvider.GetRequiredService<PermissionBootstrapService>().BootstrapPermissionsAsync().GetAwaiter().GetResult();
        app.Logger.Log(bootstrap.Success ? LogLevel.Information : LogLevel.Error,
            "Permission bootstrap: {Permissions} permissions, {Groups} groups, {Templates} role templates; {Outcome}",
            bootstrap.PermissionsCreated, bootstrap.GroupsCreated, bootstrap.RoleTemplatesCreated, bootstrap.Success ? "done" : bootstrap.Error);
        var subscriptions = scope.ServiceProvider.GetRequiredService<TorroZoSubscriptionBootstrapService>().InitializeSubscriptionSystemAsync().GetAwaiter().GetResult();
        app.Logger.LogInformation("Subscription bootstrap: merchant {MerchantId}, {Created} tier products created, {Existing} present",
            subscriptions.TorroZoMerchantId, subscriptions.TotalProductsCreated, subscriptions.TotalProductsExisting);
        app.MapHub<NotificationHub>("/hubs/notifications");
        return app;
    }

    /// <summary>The settings tree as JSON (for <see cref="BaseAppConfig.JsonConfig"/>); numbered children become arrays.</summary>
    private static JsonNode? ToJson(IConfiguration section)
    {
        var children = section.GetChildren().ToList();
        if (children.Count == 0)
            return section is IConfigurationSection { Value: { } value } ? JsonValue.Create(value) : null;
        if (children.All(c => int.TryParse(c.Key, out _)))
            return new JsonArray(children.OrderBy(c => int.Parse(c.Key)).Select(ToJson).ToArray());
        var json = new JsonObject();
        foreach (var child in children)
            json[child.Key] = ToJson(child);
        return json;
    }
}
