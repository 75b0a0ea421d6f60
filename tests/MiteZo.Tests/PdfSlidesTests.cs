/*
 * Checks MediaConverter's conversion of PDF pages into slide images. A two-page PDF is built by
 * hand in a temporary directory and converted, then the tests check the output names, pixel sizes
 * and progress reports, and that a second run keeps an image already on disk. A file that is not a
 * PDF is checked for its error message. Each test instance gets its own directory, which Dispose
 * deletes with everything in it.
 */
using System.Text;
using MiteZo.Model;
using MiteZo.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using SkiaSharp;

namespace MiteZo.Tests;

/// <summary>PDF pages made into slide images by MediaConverter, through the Syncfusion stand-in.</summary>
public class PdfSlidesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("mitezo-pdf-").FullName;

    private readonly MediaConverter _converter = new(
        new SystemIOService(NullLogger<SystemIOService>.Instance), NullLogger<MediaConverter>.Instance);

    public void Dispose() => Directory.Delete(_dir, true);

    // A two-page PDF; the pages differ in shape (72x36 and 36x72 points), so each image shows which page it is.
    private static byte[] TwoPagePdf()
    {
        // Objects are numbered 1 to 4 in array order, so "2 0 R" is the Pages tree and "3 0 R", "4
        // 0 R" are the two pages.
        string[] objects =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 72 36] >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 36 72] >>"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        // "0 5" covers the free object 0 and the four objects; every entry is exactly 20 bytes,
        // hence the "\r\n" endings.
        var xref = new StringBuilder("xref\n0 5\n0000000000 65535 f\r\n");
        for (int i = 0; i < objects.Length; i++)
        {
            // The length is read before the object is appended, so it is the byte offset of "N 0
            // obj"; ASCII makes characters and bytes equal.
            xref.Append($"{pdf.Length:D10} 00000 n\r\n");
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        // startxref must give the byte offset where the "xref" keyword begins.
        int xrefOffset = pdf.Length;
        pdf.Append(xref).Append($"trailer\n<< /Size 5 /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    private Task<ResultWrapper<List<string>>> Convert(string pdf, IProgress<ConversionProgress>? progress = null) =>
        _converter.ConvertPDFToImages(pdf, Path.Combine(_dir, "out"), 1, 1, CancellationToken.None, progress);

    [Fact]
    public async Task EachPageBecomesOneImageInPageOrder_AndExistingImagesAreReused()
    {
        var pdf = Path.Combine(_dir, "Deck.pdf");
        File.WriteAllBytes(pdf, TwoPagePdf());
        var pages = new List<(int, int)>();

        // SyncProgress makes every report land in pages before the await returns.
        var result = await Convert(pdf, new SyncProgress(p => pages.Add((p.CurrentPage, p.TotalPages))));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Null(result.ErrorMessage);
        Assert.Equal(new[] { "Deck_page_1.jpg", "Deck_page_2.jpg" }, result.Data!.Select(Path.GetFileName));
        // 96 dpi: 72 points are 96 pixels.
        Assert.Equal((96, 48), Size(result.Data![0]));
        // The second page is 36x72 points, so 36 * 96 / 72 = 48 pixels wide and 96 high.
        Assert.Equal((48, 96), Size(result.Data[1]));
        // Each report is (current page, total pages), one for each page in order.
        Assert.Equal(new[] { (1, 2), (2, 2) }, pages);

        // A second run keeps an image that is already there instead of rendering the page again.
        File.WriteAllText(result.Data[0], "cached");
        var again = await Convert(pdf);
        // The cached run still returns the same paths in the same order.
        Assert.Equal(result.Data, again.Data);
        Assert.Equal("cached", File.ReadAllText(result.Data[0]));
    }

    [Fact]
    public async Task AFileThatIsNotAPdf_GivesTheCouldNotOpenMessage()
    {
        var pdf = Path.Combine(_dir, "Notes.pdf");
        File.WriteAllText(pdf, "These are notes, not a PDF.");

        var result = await Convert(pdf);

        Assert.False(result.Success);
        Assert.Equal("Notes.pdf could not be opened. It may be corrupted or in an unsupported format.", result.ErrorMessage);
    }

    private static (int, int) Size(string image)
    {
        var info = SKBitmap.DecodeBounds(image);
        return (info.Width, info.Height);
    }

    // Progress<T> posts to the thread pool; this one records each report as it is made.
    private sealed class SyncProgress(Action<ConversionProgress> report) : IProgress<ConversionProgress>
    {
        public void Report(ConversionProgress value) => report(value);
    }
}
