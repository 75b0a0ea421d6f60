// Stand-in for the Syncfusion.DocIO package (not served), written from what MiteZo calls. A .docx
// is opened with DocumentFormat.OpenXml, so a broken package throws, and its first page size is
// read. Other files (.doc, .rtf, .txt) are taken as they are with a Letter page, without being
// read. It keeps no text or layout: laying out pages is the renderer's job (see DocIORenderer).
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Syncfusion.DocIO;

namespace Syncfusion.DocIO.DLS;

public class WordDocument : IDisposable
{
    public WordDocument(Stream stream, FormatType formatType)
    {
        // A .docx is a zip package, which starts with "PK".
        var header = new byte[2];
        int read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        stream.Position = 0;
        if (read < 2 || header[0] != (byte)'P' || header[1] != (byte)'K')
        {
            return;
        }
        using var document = WordprocessingDocument.Open(stream, false);
        var mainPart = document.MainDocumentPart
            ?? throw new InvalidDataException("The package holds no Word document.");
        var pageSize = mainPart.Document?.Body?.Descendants<PageSize>().FirstOrDefault();
        // Page sizes are in twentieths of a point.
        if (pageSize?.Width?.Value is uint width && pageSize.Height?.Value is uint height)
        {
            PageWidthInPoints = width / 20f;
            PageHeightInPoints = height / 20f;
        }
    }

    internal float PageWidthInPoints { get; } = 612;

    internal float PageHeightInPoints { get; } = 792;

    public void Dispose()
    {
        // Nothing is held open after the constructor.
    }
}
