// Stand-in for the Syncfusion.Presentation package (not served), written from what MiteZo calls.
// It reads a .pptx with DocumentFormat.OpenXml: the slides in order, the slide size and each
// slide's speaker notes. It does not draw slides: ConvertToImage hands the slide's size to the
// renderer that was assigned (see Syncfusion.PresentationRenderer), which gives a blank image.
using DocumentFormat.OpenXml.Packaging;
using Drawing = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Syncfusion.Presentation;

public enum ExportImageFormat
{
    Png
}

/// <summary>Draws a slide into an image; a presentation needs one before ConvertToImage.</summary>
public interface IPresentationRenderer
{
    Stream ConvertToImage(int widthInPixels, int heightInPixels, ExportImageFormat imageFormat);
}

public interface IPresentation : IDisposable
{
    IReadOnlyList<ISlide> Slides { get; }
    IPresentationRenderer? PresentationRenderer { get; set; }
}

public interface ISlide
{
    INotesSlide? NotesSlide { get; }
    Stream ConvertToImage(ExportImageFormat imageFormat);
}

public interface INotesSlide
{
    ITextBody? NotesTextBody { get; }
}

public interface ITextBody
{
    string Text { get; }
}

public class Presentation : IPresentation
{
    // Slide sizes are stored in EMU: 914400 to the inch, so 9525 to a pixel at 96 dpi.
    private const int EmuPerPixel = 9525;

    private readonly List<ISlide> _slides = new();

    private Presentation()
    {
    }

    public IReadOnlyList<ISlide> Slides => _slides;

    public IPresentationRenderer? PresentationRenderer { get; set; }

    /// <summary>
    /// Reads the deck from the stream. A stream that is not a presentation package makes
    /// DocumentFormat.OpenXml throw. The stream stays open and belongs to the caller.
    /// </summary>
    public static IPresentation Open(Stream stream)
    {
        var presentation = new Presentation();
        using var document = PresentationDocument.Open(stream, false);
        var presentationPart = document.PresentationPart
            ?? throw new InvalidDataException("The package holds no presentation.");
        var slideSize = presentationPart.Presentation?.SlideSize;
        // A deck without a slide size gets the 16:9 default of 13.333 x 7.5 inches.
        int width = (slideSize?.Cx?.Value ?? 12192000) / EmuPerPixel;
        int height = (slideSize?.Cy?.Value ?? 6858000) / EmuPerPixel;

        var slideIds = presentationPart.Presentation?.SlideIdList?.Elements<P.SlideId>() ?? Enumerable.Empty<P.SlideId>();
        foreach (var slideId in slideIds)
        {
            if (presentationPart.GetPartById(slideId.RelationshipId!) is SlidePart slidePart)
            {
                presentation._slides.Add(new PptxSlide(presentation, width, height, ReadNotes(slidePart)));
            }
        }
        return presentation;
    }

    // The notes text sits in the body placeholder of the slide's notes page. Paragraphs are put on
    // lines of their own; a line break inside a paragraph becomes a vertical tab.
    private static NotesSlide? ReadNotes(SlidePart slidePart)
    {
        var notesSlide = slidePart.NotesSlidePart?.NotesSlide;
        if (notesSlide == null)
        {
            return null;
        }
        var body = notesSlide.Descendants<P.Shape>().FirstOrDefault(shape =>
            shape.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.PlaceholderShape?.Type?.Value == P.PlaceholderValues.Body);
        if (body?.TextBody == null)
        {
            return new NotesSlide(null);
        }
        var paragraphs = body.TextBody.Elements<Drawing.Paragraph>().Select(paragraph => string.Concat(
            paragraph.ChildElements.Select(child => child switch
            {
                Drawing.Run run => run.Text?.Text,
                Drawing.Field field => field.Text?.Text,
                Drawing.Break => "\v",
                _ => null
            })));
        return new NotesSlide(new TextBody(string.Join(Environment.NewLine, paragraphs)));
    }

    public void Dispose()
    {
        // Everything is read when the deck is opened, so nothing is left to release.
    }

    private sealed class PptxSlide(Presentation owner, int width, int height, INotesSlide? notesSlide) : ISlide
    {
        public INotesSlide? NotesSlide => notesSlide;

        public Stream ConvertToImage(ExportImageFormat imageFormat)
        {
            var renderer = owner.PresentationRenderer
                ?? throw new InvalidOperationException("A PresentationRenderer must be assigned before slides are converted to images.");
            return renderer.ConvertToImage(width, height, imageFormat);
        }
    }

    private sealed record NotesSlide(ITextBody? NotesTextBody) : INotesSlide;

    private sealed record TextBody(string Text) : ITextBody;
}
