// Stand-in for the Syncfusion.DocIORenderer package (not served), written from what MiteZo calls.
// It is no renderer: ConvertToPDF gives a PDF of one blank page of the document's first page size.
using Syncfusion.DocIO.DLS;
using Syncfusion.Pdf;

namespace Syncfusion.DocIORenderer;

public class DocIORenderer : IDisposable
{
    public PdfDocument ConvertToPDF(WordDocument document)
    {
        return new PdfDocument(document.PageWidthInPoints, document.PageHeightInPoints);
    }

    public void Dispose()
    {
        // Nothing is held between conversions.
    }
}
