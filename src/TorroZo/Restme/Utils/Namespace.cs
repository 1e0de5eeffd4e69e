// The Restme utilities namespace, imported by Biz/Inventory/ProductStockService.cs. The calls made
// there (FindmeAsync, CachemeAsync) are members of the Restme stand-in's cache provider, so it
// holds no type.
namespace TorroZo.Restme.Utils
{
}
