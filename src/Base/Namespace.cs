// The service layer's shared base namespace, imported by Websites/BannerService.cs and
// Websites/SiteContentService.cs; it holds no type yet.
namespace TorroZo.Services.Platform.Base
{
}
