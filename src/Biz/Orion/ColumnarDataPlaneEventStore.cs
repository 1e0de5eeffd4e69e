using TorroZo.Restme.Abstractions;

namespace TorroZo.Services.Platform.Biz.Orion;

/// <summary>The analytics events table in the data plane's columnar store. Rows with the same tenant and event id are collapsed like the table's ReplacingMergeTree: the latest ingested wins.</summary>
public class ColumnarDataPlaneEventStore(IDataPlaneInfrastructure infrastructure, DataPlaneOptions options)
    : IDataPlaneEventStore, ISingletonService
{
    private IColumnarProvider Columnar
        => infrastructure.Columnar ?? throw new InvalidOperationException("No columnar provider is configured.");

    public Task EnsureSchemaAsync(CancellationToken cancellationToken = default)
        => Columnar.ExecuteAsync(DataPlaneSchema.BuildAnalyticsTableDdl(options.AnalyticsTable, options.RetentionDays),
            cancellationToken);

    public Task InsertAsync(AnalyticsEventRow row, CancellationToken cancellationToken = default)
        => Columnar.InsertAsync(options.AnalyticsTable, [row], cancellationToken);

    public async Task<long> CountAsync(CancellationToken cancellationToken = default)
        => (await Columnar.QueryAsync<AnalyticsEventRow>(options.AnalyticsTable, null, cancellationToken)).Count;

    public async Task<AnalyticsEventRow?> GetByEventIdAsync(string tenantId, string eventId,
        CancellationToken cancellationToken = default)
        => (await Columnar.QueryAsync<AnalyticsEventRow>(options.AnalyticsTable,
                r => r.TenantId == tenantId && r.EventId == eventId, cancellationToken))
            .OrderByDescending(r => r.IngestedAtUtc).FirstOrDefault();
}
