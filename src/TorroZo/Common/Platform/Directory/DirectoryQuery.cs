namespace TorroZo.Common.Platform.Directory;

/// <summary>A page (from 0) of reference data, sorted by name: "name asc" (the default) or "name desc".</summary>
public abstract class DirectoryQuery
{
    public int PageIndex { get; set; }

    public int PageSize { get; set; } = 100;

    public string Sort { get; set; } = "name asc";
}
