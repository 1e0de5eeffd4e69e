namespace TorroZo.Common.Platform.Websites;

/// <summary>Where a page version stands in its lifecycle.</summary>
public enum PageStatus
{
    Draft,
    Live,
    Archived
}
