using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FFMpegCore;

namespace MiteZo.Helpers;

/// <summary>
/// Reads image files for the presentation. Windows' own imaging codecs read the common formats;
/// the many others the playlist accepts (TGA, PCX, QOI, EXR, WebP without its codec, and the
/// like) are decoded by FFmpeg, which MiteZo already uses for video pictures.
/// </summary>
public static class ImageFileDecoder
{
    /// <summary>
    /// The whole image at full size, frozen so it can be handed to the UI thread.
    /// </summary>
    public static BitmapSource Decode(string path)
    {
        using (var stream = File.OpenRead(path))
        {
            if (!NeedsOwnDecoder(path, stream))
            {
                // OnLoad reads everything before the stream closes. Only the first frame is used.
                var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                frame.Freeze();
                return frame;
            }
        }

        return DecodeOwn(path, 0);
    }

    /// <summary>
    /// True when no installed Windows codec can decode the stream's content. The content
    /// decides, not the file extension, which may be wrong. One pixel is decoded, because a codec
    /// can be installed and still fail on the picture (HEIF without the HEVC extension). The
    /// stream is put back where it was.
    /// </summary>
    public static bool NeedsOwnDecoder(string path, Stream stream)
    {
        long start = stream.Position;
        try
        {
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.None).Frames[0];
            int stride = (frame.Format.BitsPerPixel + 7) / 8;
            frame.CopyPixels(new Int32Rect(0, 0, 1, 1), new byte[stride], stride, 0);
            return false;
        }
        catch (Exception)
        {
            // No codec, a codec that fails, or content no codec recognises: all mean the same.
            return true;
        }
        finally
        {
            stream.Position = start;
        }
    }

    /// <summary>
    /// Has FFmpeg turn the first picture of the file into a PNG, scaled to width pixels wide
    /// (width 0 keeps the size), and reads that. The temporary PNG is deleted afterwards.
    /// </summary>
    public static BitmapSource DecodeOwn(string path, int width)
    {
        var tempFile = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.png");
        try
        {
            FFMpegArguments
                .FromFileInput(path)
                .OutputToFile(tempFile, true, opt =>
                {
                    opt.WithVideoCodec("png")
                        .WithCustomArgument("-frames:v 1")
                        .WithCustomArgument("-update 1");
                    if (width > 0)
                    {
                        opt.WithCustomArgument($"-vf scale={width}:-1");
                    }
                })
                .ProcessSynchronously();

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the file completely, so it can be deleted straight after.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(tempFile);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        finally
        {
            File.Delete(tempFile);
        }
    }
}
