using Microsoft.Extensions.Hosting;

namespace TorroZo.Services.Platform.Biz.Orion;

/// <summary>Start-up work of the data plane: creates the analytics table when it is missing.</summary>
public class DataPlaneSchemaStartup(IDataPlaneEventStore store) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => store.EnsureSchemaAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
