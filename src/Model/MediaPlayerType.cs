/*
 * Two player kinds to choose between: VLC, or WindowsImage.
 */
namespace MiteZo.Model;

public enum MediaPlayerType
{
    VLC,
    WindowsImage
}
