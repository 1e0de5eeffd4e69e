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
    public static IServiceProvider Start(params (string Key, string? Value)[] overrides)
    {
        var shipped = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
        var stubbed = shipped.AsEnumerable()
            .Where(s => s.Value?.StartsWith(StubHosts.HostsApp.DefaultUrl) == true)
            .Select(s => KeyValuePair.Create(s.Key, (string?)s.Value!.Replace(StubHosts.HostsApp.DefaultUrl, StubHostsServer.Url)));
        var configuration = new ConfigurationBuilder()
            .AddConfiguration(shipped)
            .AddInMemoryCollection(stubbed)
            .AddInMemoryCollection(overrides.Select(o => KeyValuePair.Create(o.Key, o.Value)))
            .Build();
        return new ServiceCollection().AddLogging().AddPlatform(configuration).BuildServiceProvider();
    }
}
