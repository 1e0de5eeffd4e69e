namespace TorroZo.Common.Security;

/// <summary>
/// Whether the current caller acts for the platform itself rather than for a tenant.
/// </summary>
public interface ISystemScope
{
    bool IsAuthorizedSystemCaller { get; }
}
