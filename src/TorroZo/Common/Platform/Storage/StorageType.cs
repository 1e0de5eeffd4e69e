namespace TorroZo.Common.Platform.Storage;

/// <summary>The storage (folder) a merchant's file is kept in.</summary>
public enum StorageType
{
    Media,
    Documents
}
