/*
 * Reads clipboard contents as dropped file paths or PNG bytes; both are nullable.
 */
namespace MiteZo.Services;

public interface IClipboardService
{
    IReadOnlyList<string>? GetFileDropList();
    byte[]? GetImageAsPng();
}
