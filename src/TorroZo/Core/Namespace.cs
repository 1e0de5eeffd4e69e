// The core namespace, imported by Biz/Campaigns/CampaignSegmentationService.cs; it holds no type yet.
namespace TorroZo.Core
{
}
