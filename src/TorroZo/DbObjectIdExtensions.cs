namespace TorroZo;

/// <summary>Checks on optional ids.</summary>
public static class DbObjectIdExtensions
{
    /// <summary>Whether the id is missing or the empty id.</summary>
    public static bool IsNullOrEmpty(this DbObjectId? id) => id is null || id.Value == DbObjectId.Empty;

    /// <summary>Whether the id is given and not the empty id.</summary>
    public static bool IsNotNullOrEmpty(this DbObjectId? id) => !id.IsNullOrEmpty();
}
