namespace TorroZo.Common.Platform.Storage;

/// <summary>
/// A merchant's stored file: where it is kept (storage and path) and its size. The content is kept
/// beside it by the repository.
/// </summary>
public class FileItem : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }

    public StorageType StorageType { get; set; }

    /// <summary>The file's path, unique within its merchant's storage.</summary>
    public string DirectAccessPath { get; set; } = string.Empty;

    public string? ContentType { get; set; }

    public long Size { get; set; }

    public DateTime LastTimeModifiedUtc { get; set; }
}
