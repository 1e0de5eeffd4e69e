namespace TorroZo.Services.Platform.Biz.Orion.Contracts;

/// <summary>Registers a worker with Orion.</summary>
public class OrionWorkerRegistrationRequest
{
}
