/*
 * Builds one audit record for an event and saves it through the audit log repository. The caller
 * supplies the event fields. The tenant context supplies the tenant and user, and the current HTTP
 * request, if there is one, supplies the client IP and user agent. Any missing context falls back
 * to fixed placeholder strings, so the method also works outside a request.
 */
using Microsoft.AspNetCore.Http;
using TorroZo.Common.Security;
using TorroZo.Common.Platform.Biz.Audit;
using TorroZo.Data.Platform.Audit;
using System.Threading;
using System.Threading.Tasks;

namespace TorroZo.Services.Platform.Audit;

public class AuditService : IAuditService, IScopedService, IOEliteService
{
    private readonly AuditLogRepository _auditLogRepository;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ITenantContext _tenantContext;

    public AuditService(
        AuditLogRepository auditLogRepository,
        ITenantContext tenantContext,
        IHttpContextAccessor httpContextAccessor)
    {
        _auditLogRepository = auditLogRepository;
        _tenantContext = tenantContext;
        _httpContextAccessor = httpContextAccessor;
    }

    public async Task LogAsync(
        string eventCategory,
        string eventType,
        string resourceType,
        string resourceId,
        string action,
        bool success = true,
        string errorMessage = null,
        string details = null,
        string oldValues = null,
        string newValues = null,
        CancellationToken cancellationToken = default)
    {
        // HttpContext is null when no request is active, for example in background work; the
        // null-conditional chains below then produce "unknown" for IP and user agent.
        var httpContext = _httpContextAccessor.HttpContext;
        
        // RecordedAt is taken in UTC when the object is built, not when the insert completes.
        var auditLog = new AuditLog
        {
            EventCategory = eventCategory,
            EventType = eventType,
            TenantId = _tenantContext.TenantId ?? "system",
            UserId = _tenantContext.UserId ?? "anonymous",
            ResourceType = resourceType,
            ResourceId = resourceId,
            Action = action,
            IpAddress = httpContext?.Connection.RemoteIpAddress?.ToString() ?? "unknown",
            UserAgent = httpContext?.Request.Headers["User-Agent"].ToString() ?? "unknown",
            Success = success,
            ErrorMessage = errorMessage,
            Details = details,
            OldValues = oldValues,
            NewValues = newValues,
            Region = _tenantContext.TenantId ?? "system",
            Status = Common.Infrastructure.EntityStatus.Active,
            RecordedAt = DateTime.UtcNow
        };

        // The cancellation token reaches only the insert; if the insert throws or is cancelled, no
        // record is written and the exception reaches the caller.
        await _auditLogRepository.InsertAsync(auditLog, cancellationToken);
    }
}
