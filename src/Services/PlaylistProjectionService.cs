/*
 * Flattens the slides attached to each media file into one list.
 */
using MiteZo.Model;

namespace MiteZo.Services
{
    public sealed class PlaylistProjectionService : IPlaylistProjectionService
    {
        /// <summary>
        /// Returns a new list in media-file order, with each file's slides in their own order.
        /// Files without slides add nothing, and empty input yields an empty list.
        /// </summary>
        public IReadOnlyList<Slide> BuildFlattenedSlides(IReadOnlyList<MediaFile> mediaFiles)
        {
            var flattenedSlides = new List<Slide>();
            foreach (var mediaFile in mediaFiles)
            {
                foreach (var slideItem in mediaFile.AssociatedSlides)
                {
                    flattenedSlides.Add(slideItem);
                }
            }

            return flattenedSlides;
        }
    }
}
