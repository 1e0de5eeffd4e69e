/*
 * Runs a file item service from a fresh test host through a full cycle for one merchant. Three
 * items are created with stream content, two in Media and one in Documents. The test then checks
 * size, paging inside one storage type, lookup by path, update and delete, each by reading the
 * stored item back.
 */
using Microsoft.Extensions.DependencyInjection;
using TorroZo;
using TorroZo.Common.Platform.Storage;
using TorroZo.Services.Platform.Storage;

namespace Platform.Tests;

public class StorageTests
{
    [Fact]
    public async Task File_items_are_created_with_content_listed_found_by_path_updated_and_deleted()
    {
        var files = PlatformTestHost.Start().GetRequiredService<FileItemService>();
        var merchant = DbObjectId.NewId();
        // Every item belongs to the same merchant, and storage defaults to Media, so only the
        // terms.pdf item lands in Documents.
        FileItem New(string path, StorageType storage = StorageType.Media)
            => new() { OwnerMerchantId = merchant, StorageType = storage, DirectAccessPath = path };

        var logo = await files.CreateFileItemAsync(New("/logo.png"), new MemoryStream([1, 2, 3]));
        await files.CreateFileItemAsync(New("/banner.png"), new MemoryStream([1]));
        await files.CreateFileItemAsync(New("/terms.pdf", StorageType.Documents), new MemoryStream([1]));

        // An empty content stream makes creation return null and nothing is stored, so Media still
        // holds only logo and banner.
        Assert.Null(await files.CreateFileItemAsync(New("/empty.png"), new MemoryStream()));
        // Size comes from the content written: the three-byte stream gives 3.
        Assert.Equal(3, (await files.GetFileItemByIdAsync(logo!.Id))!.Size);
        var page = await files.GetFileItemsByFolderAsync(merchant, StorageType.Media, pageIndex: 1, pageSize: 1);
        // TotalCount is 2 because the Documents item is excluded from the Media folder, and the
        // one-item page at index 1 holds banner.
        Assert.Equal(("/banner.png", 2), (page.Single().DirectAccessPath, page.TotalCount));
        Assert.Equal(logo.Id, (await files.GetFileItemByPathAsync(merchant, StorageType.Media, "/logo.png"))!.Id);
        // Path lookup is scoped by storage type, so the same path under Documents finds nothing.
        Assert.Null(await files.GetFileItemByPathAsync(merchant, StorageType.Documents, "/logo.png"));

        logo.ContentType = "image/png";
        await files.UpdateFileItemAsync(logo, new MemoryStream([9]));
        // The one-byte replacement stream sets Size to 1, and the ContentType change is stored in
        // the same update.
        Assert.Equal(("image/png", 1L), ((await files.GetFileItemByIdAsync(logo.Id))!.ContentType, (await files.GetFileItemByIdAsync(logo.Id))!.Size));

        Assert.True(await files.DeleteFileItemAsync(logo.Id));
        Assert.Null(await files.GetFileItemByIdAsync(logo.Id));
        // A second delete returns false rather than throwing, and updating the deleted item
        // returns null.
        Assert.False(await files.DeleteFileItemAsync(logo.Id));
        Assert.Null(await files.UpdateFileItemAsync(logo));
        // Only banner is left in Media after logo is deleted.
        Assert.Single(await files.GetFileItemsByFolderAsync(merchant, StorageType.Media));
    }
}
