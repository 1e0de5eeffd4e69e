using TorroZo.Common.Platform.Biz.Marketing;

namespace TorroZo.Data.Platform.Biz.Marketing;

public class CustomerSegmentRepository(PlatformDb db) : PlatformRepository<CustomerSegment>(db)
{
}
