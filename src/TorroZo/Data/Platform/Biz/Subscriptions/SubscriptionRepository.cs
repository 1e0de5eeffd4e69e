using TorroZo.Common.Platform.Biz.Subscriptions;

namespace TorroZo.Data.Platform.Biz.Subscriptions;

public class SubscriptionRepository(PlatformDb db) : PlatformRepository<Subscription>(db)
{
}
