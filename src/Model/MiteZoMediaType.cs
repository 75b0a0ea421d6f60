/*
 * Kinds of media item the program handles, from audio and video to slideshows.
 */
namespace MiteZo.Model;

public enum MiteZoMediaType
{
    Audio,
    Video,
    Image,
    Document,
    Pdf,
    Powerpoint,
    Slideshow
}
