using TorroZo.Biz.Slm;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Security;
using TorroZo.Restme;
using TorroZo.Restme.Abstractions;
using TorroZo.Services.Platform.Biz;
using TorroZo.Services.Platform.Biz.Orion;
using TorroZo.Services.Platform.Caching;
using TorroZo.Services.Platform.ProductFeeds;
using TorroZo.Services.Platform.ProductFeeds.Taxonomy;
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
            }
        };
        appConfig.AuthConfig.JwtSecret ??= configuration["TORROZO_AUTH_JWT_SECRET"];
        services.AddSingleton(appConfig)
            .AddSingleton<BaseAppConfig>(appConfig)
            .AddSingleton<IAppConfig>(appConfig)
            .AddSingleton<ISlmConfigProvider>(appConfig);

        var cacheOptions = configuration.GetSection("torrozo:cache").Get<CacheOptions>() ?? new CacheOptions();
        var cache = new RedisCacheProvider(appConfig.DataConfig.RedisConnectionString ?? string.Empty);
        var queue = new MemoryQueueProvider();
        services.AddSingleton(cacheOptions)
            .AddSingleton<IRestme>(new RestmeProviders(
                ("default", cache), (cacheOptions.CacheProviderName, cache), ("default", queue),
                ("default", new MemoryColumnarProvider())))
            .AddSingleton<IQueueProvider>(queue);

        services.AddHttpContextAccessor()
            .AddScoped<ITenantContext, HttpTenantContext>()
            .AddSingleton<IPasswordHasher, PasswordHasher>()
            .AddHostedService<SlmStartupValidator>();

        services.AddMemoryCache()
            .AddScoped<ISystemScope, HttpSystemScope>()
            .AddSingleton(configuration.GetSection("nexus:dataPlane").Get<DataPlaneOptions>() ?? new DataPlaneOptions())
            .AddHostedService<DataPlaneSchemaStartup>()
            .AddScoped<IProductFeedBillingService, ProductFeedBillingService>()
            .AddScoped<IPlatformTaxonomyService, PlatformTaxonomyService>()
            .AddHttpClient<IPlatformTaxonomyLoaderService, PlatformTaxonomyLoaderService>();

        var marked = typeof(PlatformServiceCollectionExtensions).Assembly.GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false }
                        && ServiceMarkers.Any(m => m.IsAssignableFrom(t)));
        foreach (var type in marked)
        {
            var lifetime = typeof(ISingletonService).IsAssignableFrom(type) ? ServiceLifetime.Singleton : ServiceLifetime.Scoped;
            services.Add(new ServiceDescriptor(type, type, lifetime));
            foreach (var contract in type.GetInterfaces().Except(ServiceMarkers))
                services.Add(new ServiceDescriptor(contract, provider => provider.GetRequiredService(type), lifetime));
        }
        return services;
    }

    /// <summary>
    /// The program's request pipeline and the start-up work the code asks for.
    /// </summary>
    public static WebApplication UsePlatform(this WebApplication app)
    {
        return app;
    }
}
