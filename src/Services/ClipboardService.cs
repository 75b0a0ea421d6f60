/*
 * Reads file paths and images from the WPF clipboard, returning null when nothing usable is there.
 * Each read goes through WithRetry, which repeats it after a COMException. Images come from the
 * clipboard's PNG format first and are otherwise re-encoded from the bitmap as PNG bytes.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Linq;

namespace MiteZo.Services;

/// <summary>
/// Clipboard access via <see cref="System.Windows.Clipboard"/>.
/// </summary>
/// <remarks>
/// Every reader uses <see cref="WithRetry{T}"/> to bound COM contention from other apps.
/// </remarks>
public sealed class ClipboardService : IClipboardService
{
    public IReadOnlyList<string>? GetFileDropList()
    {
        return WithRetry(() =>
        {
            if (!Clipboard.ContainsFileDropList())
                return null;

            var files = Clipboard.GetFileDropList().Cast<string>().ToList();
            // An empty drop list is returned as null, the same as no drop list.
            return files.Count > 0 ? (IReadOnlyList<string>)files : null;
        });
    }

    public byte[]? GetImageAsPng()
    {
        return WithRetry(() =>
        {
            var data = Clipboard.GetDataObject();
            if (data is null)
                return null;

            if (data.GetDataPresent("PNG"))
            {
                object? png = data.GetData("PNG");
                // A zero-length MemoryStream fails this test but is also a Stream, so the next
                // branch copies it, gets nothing and falls through.
                if (png is MemoryStream ms && ms.Length > 0)
                    return ms.ToArray();
                if (png is Stream stream)
                {
                    using var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    if (buffer.Length > 0)
                        return buffer.ToArray();
                }
                if (png is byte[] bytes && bytes.Length > 0)
                    return bytes;
            }

            if (!Clipboard.ContainsImage())
                return null;

            var bitmap = Clipboard.GetImage();
            if (bitmap is null)
                return null;

            // With no non-empty PNG payload, the bitmap is encoded as a single-frame PNG, so any
            // non-null result is PNG bytes.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var output = new MemoryStream();
            encoder.Save(output);
            return output.ToArray();
        });
    }

    private static T? WithRetry<T>(Func<T?> read) where T : class
    {
        const int maxRetries = 5;
        const int retryDelayMs = 50;

        for (int retry = 1; retry <= maxRetries; retry++)
        {
            try
            {
                return read();
            }
            catch (COMException) when (retry < maxRetries)
            {
                // Attempts 1 to 4 sleep 50 ms after a COMException. On attempt 5 the filter is
                // false, so the exception reaches the caller after about 200 ms of waiting. Other
                // exceptions are not retried.
                Thread.Sleep(retryDelayMs);
            }
        }

        return null;
    }
}
