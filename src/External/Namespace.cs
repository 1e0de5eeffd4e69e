// The namespace of outside services, imported by Directory/DirectoryService.cs; it holds no type yet.
namespace TorroZo.Services.Platform.External
{
}
