// Stand-in for the Syncfusion.PdfToImageConverter package (not served), written from what MiteZo
// calls. The work is handed on to PDFtoImage (PDFium and SkiaSharp): Load reads the PDF and counts
// its pages, and Convert renders one page to a PNG at 96 dpi. A file that is not a PDF makes
// PDFtoImage throw from Load.
using PDFtoImage;
using SkiaSharp;

namespace Syncfusion.PdfToImageConverter;

public class PdfToImageConverter : IDisposable
{
    private const int Dpi = 96;

    private byte[]? _pdf;

    public int PageCount { get; private set; }

    /// <summary>Reads the whole PDF from the stream, which stays open and belongs to the caller.</summary>
    public void Load(Stream stream)
    {
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var pdf = buffer.ToArray();
        PageCount = Conversion.GetPageCount(pdf);
        _pdf = pdf;
    }

    /// <summary>Renders a page (zero-based) to a PNG; the stream is returned at its start.</summary>
    public Stream Convert(int pageIndex, bool keepTransparency, bool isSkipAnnotations)
    {
        var pdf = _pdf ?? throw new InvalidOperationException("Load a PDF before converting pages.");
        var options = new RenderOptions
        {
            Dpi = Dpi,
            WithAnnotations = !isSkipAnnotations,
            BackgroundColor = keepTransparency ? SKColors.Transparent : SKColors.White
        };
        var image = new MemoryStream();
        Conversion.SavePng(image, pdf, pageIndex, options: options);
        image.Position = 0;
        return image;
    }

    public void Dispose()
    {
        _pdf = null;
        PageCount = 0;
    }
}
