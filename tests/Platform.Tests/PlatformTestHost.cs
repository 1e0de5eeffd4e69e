using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Services.Platform;

namespace Platform.Tests;

/// <summary>
/// The platform as the program registers it: the shipped settings file, with test overrides on top.
/// Settings that point at the stand-in hosts (http://127.0.0.1:5090) point at the in-process copy instead.
/// </summary>
internal static class PlatformTestHost
{
    public static IServiceProvider Start(params (string Key, string? Value)[] overrides) => Start(_ => { }, overrides);

    /// <summary>The platform with the test's own registrations after the program's (an outside processor's double).</summary>
    public static IServiceProvider Start(Action<IServiceCollection> replace, params (string Key, string? Value)[] overrides)
    {
        var services = new ServiceCollection().AddLogging().AddPlatform(Configuration(overrides));
        replace(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// The program's web app (its registration and pipeline) on a free loopback port, with the test's own
    /// endpoints after the pipeline; the client calls it.
    /// </summary>
    public static async Task<(WebApplication App, HttpClient Client)> StartWebAsync(Action<WebApplication> endpoints,
        params (string Key, string? Value)[] overrides)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Configuration.AddConfiguration(Configuration(overrides));
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddPlatform(builder.Configuration);
        var app = builder.Build();
        app.UsePlatform();
        endpoints(app);
        await app.StartAsync();
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, new HttpClient { BaseAddress = new Uri(url) });
    }

    private static IConfiguration Configuration((string Key, string? Value)[] overrides)
    {
        var shipped = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
        var stubbed = shipped.AsEnumerable()
            .Where(s => s.Value?.StartsWith(StubHosts.HostsApp.DefaultUrl) == true)
            .Select(s => KeyValuePair.Create(s.Key, (string?)s.Value!.Replace(StubHosts.HostsApp.DefaultUrl, StubHostsServer.Url)));
        return new ConfigurationBuilder()
            .AddConfiguration(shipped)
            .AddInMemoryCollection(stubbed)
            .AddInMemoryCollection(overrides.Select(o => KeyValuePair.Create(o.Key, o.Value)))
            .Build();
    }
}
