// The Origin area's shared namespace, imported by Identity/IOriginAuthClient.cs; it holds no type yet.
namespace TorroZo.Biz.Origin
{
}
