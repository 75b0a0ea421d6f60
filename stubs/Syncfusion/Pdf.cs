// Stand-in for the Syncfusion.Pdf package (not served), written from what MiteZo calls. It holds
// one blank page of a given size and writes it as a minimal PDF file; it has no drawing or text.
using System.Globalization;
using System.Text;

namespace Syncfusion.Pdf;

public class PdfDocument : IDisposable
{
    private readonly float _pageWidth;
    private readonly float _pageHeight;

    internal PdfDocument(float pageWidthInPoints, float pageHeightInPoints)
    {
        _pageWidth = pageWidthInPoints;
        _pageHeight = pageHeightInPoints;
    }

    /// <summary>Writes the document to the stream, which stays open.</summary>
    public void Save(Stream stream)
    {
        string mediaBox = string.Format(CultureInfo.InvariantCulture, "[0 0 {0} {1}]", _pageWidth, _pageHeight);
        string[] objects =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox {mediaBox} /Resources << >> >>"
        };

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        // The cross-reference table gives each object's byte offset, in entries of exactly 20 bytes.
        int xrefOffset = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f\r\n");
        foreach (int offset in offsets)
        {
            pdf.Append($"{offset:D10} 00000 n\r\n");
        }
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n");

        // The file is plain ASCII, so character counts above are byte offsets.
        byte[] bytes = Encoding.ASCII.GetBytes(pdf.ToString());
        stream.Write(bytes, 0, bytes.Length);
    }

    public void Dispose()
    {
        // Nothing is held beyond the page size.
    }
}
