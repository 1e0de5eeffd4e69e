namespace TorroZo.Common.Platform.Documents;

/// <summary>How a PDF is laid out: page format, header and footer, backgrounds and margins.</summary>
public class PdfGenerationOptions
{
    public string Format { get; set; } = "A4";
    public bool DisplayHeaderFooter { get; set; }
    public bool PrintBackground { get; set; }
    public PdfMargins? Margins { get; set; }
}
