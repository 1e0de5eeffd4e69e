namespace TorroZo.Services.Platform.Biz.Orion.Contracts;

/// <summary>An Orion tenant.</summary>
public class OrionTenantResponse
{
}
