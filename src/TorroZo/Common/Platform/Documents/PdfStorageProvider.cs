namespace TorroZo.Common.Platform.Documents;

/// <summary>The store a generated PDF goes to.</summary>
public enum PdfStorageProvider
{
    Database
}
