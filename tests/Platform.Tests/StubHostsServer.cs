using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using StubHosts;

namespace Platform.Tests;

/// <summary>The stand-in hosts (stubs/Hosts), started once in this process on a free port.</summary>
internal static class StubHostsServer
{
    private static readonly Lazy<string> Started = new(() =>
    {
        var app = HostsApp.Build(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    });

    /// <summary>The base address the stand-ins answer on, e.g. http://127.0.0.1:41234.</summary>
    public static string Url => Started.Value;
}
