using TorroZo.Services.Platform.Biz.Orion.Contracts;

namespace TorroZo.Services.Platform.Biz.Orion;

/// <summary>Ingests analytics events into the data-plane event store for the current tenant.</summary>
public interface IAnalyticsEventIngestionService
{
    Task PublishAsync(NexusDataPlaneEvent analyticsEvent, CancellationToken cancellationToken = default);
}
