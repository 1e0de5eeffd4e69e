namespace TorroZo.Services.Platform.Biz.Orion.Contracts;

/// <summary>Asks Orion to create a job on a queue.</summary>
public class OrionCreateJobRequest
{
}
