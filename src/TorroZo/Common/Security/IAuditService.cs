namespace TorroZo.Common.Security;

/// <summary>
/// Records audit events; the caller's tenant, user and network origin come from the current request.
/// </summary>
public interface IAuditService
{
    Task LogAsync(
        string category,
        string eventType,
        string resourceType,
        string resourceId,
        string action,
        bool success = true,
        string? errorMessage = null,
        string? details = null,
        string? oldValues = null,
        string? newValues = null,
        CancellationToken cancellationToken = default);
}
