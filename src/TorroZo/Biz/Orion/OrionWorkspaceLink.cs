namespace TorroZo.Biz.Orion;

/// <summary>A merchant's link to its provisioned Orion workspace in one environment.</summary>
public class OrionWorkspaceLink
{
}
