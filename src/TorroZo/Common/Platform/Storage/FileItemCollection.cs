namespace TorroZo.Common.Platform.Storage;

/// <summary>A page of file items.</summary>
public class FileItemCollection : BaseEntityCollection<FileItem>
{
}
