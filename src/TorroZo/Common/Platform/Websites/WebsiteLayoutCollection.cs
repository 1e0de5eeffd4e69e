namespace TorroZo.Common.Platform.Websites;

/// <summary>A page of layout versions.</summary>
public class WebsiteLayoutCollection : BaseEntityCollection<WebsiteLayout>
{
}
