// The platform entities namespace, imported by Biz/Sales/AdvancedInventoryService.cs, which uses no
// type from it; it holds no type.
namespace TorroZo.Data.Platform.Entities.Platform
{
}
