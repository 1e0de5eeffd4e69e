namespace TorroZo.Common.Platform;

/// <summary>The platform-wide roles that carry a permission template.</summary>
public enum PlatformRole
{
    Admin,
    Merchant,
    Customer,
    GlobalAdmin
}
