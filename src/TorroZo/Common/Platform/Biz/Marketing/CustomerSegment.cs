namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A stored group of a merchant's customers.</summary>
public class CustomerSegment : BaseEntity
{
}
