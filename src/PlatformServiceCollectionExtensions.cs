using Microsoft.AspNetCore.SignalR;
using TorroZo.Biz.Slm;
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Global;
using TorroZo.Common.Security;
using TorroZo.Data.Platform.Directory;
using TorroZo.Restme;
using TorroZo.Services.Platform.Biz;
using TorroZo.Services.Platform.Caching;
using TorroZo.Services.Platform.Communications;
using TorroZo.Services.Platform.Directory;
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
        services.AddSingleton(cacheOptions)
            .AddSingleton<IRestme>(appConfig.Queue = new RestmeProviders(
                ("default", cache), (cacheOptions.CacheProviderName, cache), ("default", new MemoryQueueProvider())));

        appConfig.RedisCache = new RestmeProviders(("default", cache));

        services.AddMemoryCache();
        services.AddSignalR();
        services.AddSingleton<IUserIdProvider, NotificationUserIdProvider>()
            .AddScoped(typeof(CategoryRepository<>))
            .AddScoped(typeof(CategoryService<>));

        services.AddHttpContextAccessor()
            .AddScoped<ITenantContext, HttpTenantContext>()
            .AddSingleton<IPasswordHasher, PasswordHasher>()
            .AddHostedService<SlmStartupValidator>();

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
        app.Services.GetRequiredService<PlatformAppConfig>().Logger = app.Logger;
        app.MapHub<NotificationHub>("/hubs/notifications");
        return app;
    }
}
