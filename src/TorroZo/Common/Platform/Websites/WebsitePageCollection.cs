namespace TorroZo.Common.Platform.Websites;

/// <summary>A page of website pages.</summary>
public class WebsitePageCollection : BaseEntityCollection<WebsitePage>
{
}
