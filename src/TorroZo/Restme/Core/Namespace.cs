// The Restme core namespaces, imported by Biz/Sales/AdvancedInventoryService.cs, which uses no type
// from them; they hold no type (an empty namespace of the stand-in assembly would not be seen here).
namespace Restme.Core
{
}

namespace Restme.Core.DbObject
{
}
