using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Services.Platform;

namespace Platform.Tests;

/// <summary>
/// The platform as the program registers it: the shipped settings file, with test overrides on top.
/// </summary>
internal static class PlatformTestHost
{
    public static IServiceProvider Start(params (string Key, string? Value)[] overrides)
    {
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(overrides.Select(o => KeyValuePair.Create(o.Key, o.Value)))
            .Build();
        return new ServiceCollection().AddLogging().AddPlatform(configuration).BuildServiceProvider();
    }
}
