// Stand-in for the Syncfusion.PresentationRenderer package (not served), written from what MiteZo
// calls. It is no renderer: it gives a PNG of the slide's size (pixels at 96 dpi), white, with
// nothing of the slide drawn on it, made with SkiaSharp.
using SkiaSharp;
using Syncfusion.Presentation;

namespace Syncfusion.PresentationRenderer;

public class PresentationRenderer : IPresentationRenderer
{
    public Stream ConvertToImage(int widthInPixels, int heightInPixels, ExportImageFormat imageFormat)
    {
        using var bitmap = new SKBitmap(widthInPixels, heightInPixels);
        bitmap.Erase(SKColors.White);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return new MemoryStream(data.ToArray());
    }
}
