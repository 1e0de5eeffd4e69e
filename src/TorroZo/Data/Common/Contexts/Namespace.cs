// The shared data contexts namespace, imported by Biz/Suppliers/ManufacturerService.cs; it holds no type yet.
namespace TorroZo.Data.Common.Contexts
{
}
