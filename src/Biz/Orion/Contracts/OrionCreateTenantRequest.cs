namespace TorroZo.Services.Platform.Biz.Orion.Contracts;

/// <summary>Asks Orion for a tenant (created when missing).</summary>
public class OrionCreateTenantRequest
{
}
