namespace TorroZo.Services.Platform.Biz.Orion.Contracts;

/// <summary>A job Orion created.</summary>
public class OrionJobResponse
{
}
