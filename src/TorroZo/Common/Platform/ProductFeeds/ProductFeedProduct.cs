namespace TorroZo.Common.Platform.ProductFeeds;

/// <summary>A product on a product feed's channel, with its status there (which hides the entity status).</summary>
public class ProductFeedProduct : BaseEntity
{
    public DbObjectId ChannelId { get; set; }

    public new ProductFeedProductStatus Status { get; set; }
}
