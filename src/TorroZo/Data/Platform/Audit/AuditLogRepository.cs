using TorroZo.Common.Platform.Biz.Audit;

namespace TorroZo.Data.Platform.Audit;

/// <summary>The audit rows; rows are only ever added.</summary>
public class AuditLogRepository(PlatformDb db) : PlatformRepository<AuditLog>(db)
{
    public Task InsertAsync(AuditLog auditLog, CancellationToken cancellationToken = default)
        => CreateAsync(auditLog);
}
