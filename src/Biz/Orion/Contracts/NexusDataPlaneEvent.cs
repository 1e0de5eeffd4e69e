namespace TorroZo.Services.Platform.Biz.Orion.Contracts;

/// <summary>A lifecycle event of a tenant for the analytics table; its EventType is one of DataPlaneEventTypes.</summary>
public class NexusDataPlaneEvent
{
    public string EventId { get; set; } = string.Empty;

    public string EventType { get; set; } = string.Empty;

    public string? SchemaVersion { get; set; }

    public string TenantId { get; set; } = string.Empty;

    public DateTime OccurredAtUtc { get; set; }

    public DateTime EmittedAtUtc { get; set; }

    public string? CorrelationId { get; set; }

    public object? Payload { get; set; }
}
