/*
 * Builds one flat slide list from a list of media files.
 */
using MiteZo.Model;

namespace MiteZo.Services;

public interface IPlaylistProjectionService
{
    IReadOnlyList<Slide> BuildFlattenedSlides(IReadOnlyList<MediaFile> mediaFiles);
}
