namespace TorroZo.Common.Platform.Documents;

/// <summary>Page margins of a PDF, in millimetres.</summary>
public class PdfMargins
{
    public int Top { get; set; }
    public int Right { get; set; }
    public int Bottom { get; set; }
    public int Left { get; set; }
}
