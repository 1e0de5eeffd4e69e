using TorroZo.Services.Platform.Biz.Products.Engines;

namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>How each product performs (views, sales, reviews), as recommendations read it.</summary>
public class ProductPerformanceCollection : List<ProductPerformanceInfo>
{
}
