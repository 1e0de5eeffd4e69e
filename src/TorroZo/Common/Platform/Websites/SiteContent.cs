namespace TorroZo.Common.Platform.Websites;

/// <summary>A stored piece of site content.</summary>
public class SiteContent : BaseEntity
{
}
