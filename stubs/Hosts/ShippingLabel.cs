// Stand-in helper for the carrier stand-ins (DHL Express, Royal Mail): renders the small shipping
// labels they hand out, as a one-page PDF or as ZPL, from the lines of a booked shipment.
using System.Text;

namespace StubHosts;

public static class ShippingLabel
{
    /// <summary>A ZPL label when the format is "ZPL", else a one-page PDF, showing the lines in order.</summary>
    public static byte[] Render(string? format, params string[] lines)
        => string.Equals(format, "ZPL", StringComparison.OrdinalIgnoreCase) ? Zpl(lines) : Pdf(lines);

    private static byte[] Zpl(string[] lines)
    {
        var zpl = new StringBuilder("^XA");
        for (var i = 0; i < lines.Length; i++)
            zpl.Append($"^FO40,{40 + i * 50}^A0N,36,36^FD{lines[i]}^FS");
        return Encoding.ASCII.GetBytes(zpl.Append("^XZ").ToString());
    }

    private static byte[] Pdf(string[] lines)
    {
        var text = string.Join("\n", lines.Select((line, i) =>
            $"BT /F1 14 Tf 24 {260 - i * 22} Td ({line.Replace(@"\", @"\\").Replace("(", @"\(").Replace(")", @"\)")}) Tj ET"));
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 288 288] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream"
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
