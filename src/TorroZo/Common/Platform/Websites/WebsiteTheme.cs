namespace TorroZo.Common.Platform.Websites;

/// <summary>A stored site theme.</summary>
public class WebsiteTheme : BaseEntity
{
}
