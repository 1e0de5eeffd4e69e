using TorroZo.Common.Infrastructure;
using TorroZo.Common.Platform.Storage;
using TorroZo.Data.Platform.Storage;

namespace TorroZo.Services.Platform.Storage;

/// <summary>
/// Guards inputs before calling the repository: empty ids and missing items give null, false or an
/// empty collection instead of an exception.
/// </summary>
public class FileItemService : IOEliteService
{
    private readonly FileItemRepository _fileItemRepository;

    public FileItemService(FileItemRepository fileItemRepository)
    {
        _fileItemRepository = fileItemRepository;
    }

    /// <summary>
    /// Gets a specific file item by its unique identifier
    /// </summary>
    /// <param name="fileId">The unique identifier of the file item</param>
    /// <returns>The file item if found; otherwise, null</returns>
    public async Task<FileItem?> GetFileItemByIdAsync(DbObjectId fileId)
    {
        if (fileId.IsNullOrEmpty())
        {
            return null;
        }

        return await _fileItemRepository.GetFileItemAsync(fileId);
    }

    /// <summary>
    /// Gets file items of a merchant in a specific storage with pagination
    /// </summary>
    /// <param name="merchantId">The unique identifier of the owning merchant</param>
    /// <param name="storageType">The storage the file items are kept in</param>
    /// <param name="pageIndex">The zero-based page index for pagination</param>
    /// <param name="pageSize">The number of items per page</param>
    /// <returns>A collection of file items in the specified storage</returns>
    public async Task<FileItemCollection> GetFileItemsByFolderAsync(
        DbObjectId merchantId,
        StorageType storageType,
        int pageIndex = 0,
        int pageSize = 20)
    {
        if (merchantId.IsNullOrEmpty())
        {
            // An empty merchant id returns an empty collection without querying, so callers never
            // need a null check.
            return new FileItemCollection();
        }

        // The query always filters by merchant and storage; paging values pass through unchecked,
        // defaulting to the first page of 20.
        var query = new FileItemQuery
        {
            OwnerMerchantId = merchantId,
            StorageType = storageType,
            PageIndex = pageIndex,
            PageSize = pageSize
        };

        return await _fileItemRepository.GetFileItemsAsync(query);
    }

    /// <summary>
    /// Creates a new file item together with its file data
    /// </summary>
    /// <param name="fileItem">The file item to create</param>
    /// <param name="data">The file data stream</param>
    /// <returns>The created file item</returns>
    public async Task<FileItem?> CreateFileItemAsync(FileItem fileItem, Stream? data)
    {
        // A null stream or one of zero length is rejected, so a file item is never created without
        // content. Reading Length throws on streams that do not support seeking.
        if (fileItem == null || data == null || data.Length <= 0)
        {
            return null;
        }

        return await _fileItemRepository.CreateFileItemAsync(fileItem, data);
    }

    /// <summary>
    /// Updates an existing file item with optional new file upload
    /// </summary>
    /// <param name="fileItem">The file item with updated information</param>
    /// <param name="data">The new file data stream (optional)</param>
    /// <returns>The updated file item</returns>
    public async Task<FileItem?> UpdateFileItemAsync(FileItem fileItem, Stream? data = null)
    {
        // Updates need an existing id; a null stream leaves the stored content to the repository.
        if (fileItem == null || fileItem.Id.IsNullOrEmpty())
        {
            return null;
        }

        return await _fileItemRepository.UpdateFileItemAsync(fileItem, data);
    }

    /// <summary>
    /// Deletes a file item by its identifier (marks as deleted, does not physically remove from storage)
    /// </summary>
    /// <param name="fileId">The unique identifier of the file item to delete</param>
    /// <returns>True if the file item was deleted; otherwise, false</returns>
    public async Task<bool> DeleteFileItemAsync(DbObjectId fileId)
    {
        if (fileId.IsNullOrEmpty())
        {
            return false;
        }

        // Loading the current record first means the update writes back its stored fields,
        // changing only status and modification time.
        var fileItem = await GetFileItemByIdAsync(fileId);
        if (fileItem == null)
        {
            return false;
        }

        fileItem.Status = EntityStatus.Deleted;
        fileItem.LastTimeModifiedUtc = DateTime.UtcNow;
        // A null stream here keeps the stored file data, since deletion only flags the record.
        var result = await _fileItemRepository.UpdateFileItemAsync(fileItem, null);

        // A null result from the repository is reported as a failed delete.
        return result != null;
    }

    /// <summary>
    /// Gets file item by the unique path in the specified storage
    /// </summary>
    public async Task<FileItem?> GetFileItemByPathAsync(DbObjectId merchantId, StorageType storageType, string directAccessPath)
    {
        if (merchantId.IsNullOrEmpty() || string.IsNullOrEmpty(directAccessPath))
        {
            return null;
        }

        return await _fileItemRepository.GetFileItemByPathAsync(merchantId, storageType, directAccessPath);
    }
}
