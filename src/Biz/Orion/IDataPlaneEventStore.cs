/*
 * Defines async storage for AnalyticsEventRow records: schema setup, inserting one row, counting
 * all rows, and looking up one row by tenant and event id.
 */
using TorroZo.Restme.Abstractions;

namespace TorroZo.Services.Platform.Biz.Orion;

public interface IDataPlaneEventStore
{
    Task EnsureSchemaAsync(CancellationToken cancellationToken = default);

    Task InsertAsync(AnalyticsEventRow row, CancellationToken cancellationToken = default);

    Task<long> CountAsync(CancellationToken cancellationToken = default);

    Task<AnalyticsEventRow?> GetByEventIdAsync(string tenantId, string eventId, CancellationToken cancellationToken = default);
}
