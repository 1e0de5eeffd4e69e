namespace TorroZo.Common.Platform.Storage;

/// <summary>A merchant's file items in one storage, one page (from 0) at a time.</summary>
public class FileItemQuery
{
    public DbObjectId OwnerMerchantId { get; set; }

    public StorageType StorageType { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}
