namespace TorroZo.Services.Platform.Biz.Orion.Contracts;

/// <summary>A workflow Orion started.</summary>
public class OrionStartWorkflowResponse
{
}
