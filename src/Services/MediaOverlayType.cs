/*
 * Overlay kinds for media items: either audio or video.
 */
namespace MiteZo.Services;

public enum MediaOverlayType
{
    Audio,
    Video
}
