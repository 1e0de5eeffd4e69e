namespace TorroZo.Common.Platform.Biz.Marketing;

/// <summary>A request to publish a post now.</summary>
public class PublishPostRequest
{
}
