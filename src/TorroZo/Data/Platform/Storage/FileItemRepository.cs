/*
 * File item metadata lives in one collection, and its bytes sit in a separate FileItemContent
 * record linked by FileItemId. Writes buffer the stream, set Size and replace the content record
 * before the item is created or updated. Every read skips items whose status is Deleted.
 */
using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Storage;

namespace TorroZo.Data.Platform.Storage;

/// <summary>
/// File items and their content; a deleted item is found by none of the lookups.
/// </summary>
public class FileItemRepository(PlatformDb db) : PlatformRepository<FileItem>(db)
{
    public Task<FileItem?> GetFileItemAsync(DbObjectId fileId)
        => Db.GetQuery<FileItem>().Where(f => f.Id == fileId && f.Status != EntityStatus.Deleted).FetchAsync();

    public async Task<FileItemCollection> GetFileItemsAsync(FileItemQuery query)
    {
        // The query is built once and used both for the count and for the page, so the total
        // covers every match and not just the page.
        var items = Db.GetQuery<FileItem>()
            .Where(f => f.OwnerMerchantId == query.OwnerMerchantId && f.StorageType == query.StorageType
                        && f.Status != EntityStatus.Deleted);
        var total = (int)await items.CountAsync();
        // PageIndex counts from 0; index 2 with size 25 skips 50 items and takes items 51 to 75.
        var page = await items.Skip(query.PageIndex * query.PageSize).Take(query.PageSize).ToListAsync();
        return page.ToBaseEntityCollection<FileItem, FileItemCollection>(total)!;
    }

    public Task<FileItem?> GetFileItemByPathAsync(DbObjectId merchantId, StorageType storageType, string path)
        => Db.GetQuery<FileItem>()
            .Where(f => f.OwnerMerchantId == merchantId && f.StorageType == storageType && f.DirectAccessPath == path
                        && f.Status != EntityStatus.Deleted)
            .FetchAsync();

    /// <summary>Stores the item with the stream's content.</summary>
    public async Task<FileItem?> CreateFileItemAsync(FileItem fileItem, Stream data)
    {
        // The id is set first because the content record written below stores it as FileItemId.
        if (fileItem.Id.IsNullOrEmpty())
            fileItem.Id = DbObjectId.NewId();
        fileItem.LastTimeModifiedUtc = DateTime.UtcNow;
        // The content is saved, and Size set from it, before the item itself is created.
        await SaveContentAsync(fileItem, data);
        return await CreateAsync(fileItem);
    }

    /// <summary>Replaces the stored item, and its content when a stream is given; null when there is none.</summary>
    public async Task<FileItem?> UpdateFileItemAsync(FileItem fileItem, Stream? data)
    {
        // The existence check ignores Deleted items, so a deleted item gives null. Without a
        // stream, the stored content stays as it is.
        if (await GetFileItemAsync(fileItem.Id) == null)
            return null;
        if (data != null)
            await SaveContentAsync(fileItem, data);
        await UpdateAsync(fileItem);
        return fileItem;
    }

    /// <summary>
    /// The whole stream is copied into memory to learn its length, then any earlier content of the
    /// item is deleted and the new bytes are inserted as one record.
    /// </summary>
    private async Task SaveContentAsync(FileItem fileItem, Stream data)
    {
        using var buffer = new MemoryStream();
        await data.CopyToAsync(buffer);
        fileItem.Size = buffer.Length;
        await Db.GetQuery<FileItemContent>().Where(c => c.FileItemId == fileItem.Id).DeleteAsync();
        await Db.GetCollection<FileItemContent>().InsertOneAsync(
            new FileItemContent { Id = DbObjectId.NewId(), FileItemId = fileItem.Id, Data = buffer.ToArray() });
    }
}

/// <summary>The content of a file item.</summary>
public class FileItemContent : BaseEntity
{
    /// <summary>
    /// The id of the FileItem whose bytes this record holds; SaveContentAsync deletes and replaces
    /// records by this value.
    /// </summary>
    public DbObjectId FileItemId { get; set; }

    public byte[] Data { get; set; } = [];
}
