/*
 * Makes slides and their bitmaps. CreateSlidesWithThumbnail turns file paths into slides under a
 * parent ID, with optional progress and per-slide notes. The other calls make presentation-width
 * bitmaps and thumbnails with an audio or video overlay, and keep a buffer of bitmaps around the
 * current index.
 */
using System.Windows.Media.Imaging;
using MiteZo.Model;

namespace MiteZo.Services;

public interface ISlideCreatorService
{
    Task<ResultWrapper<List<Slide>>> CreateSlidesWithThumbnail(List<string> filePaths, Guid parentID, int fileIndex, int totalFiles, CancellationToken ct, IProgress<ConversionProgress> progress = null, List<string> slideNotes = null);
    Task<ResultWrapper<BitmapSource>> ConvertImageToBitmap(Uri imageUri, int imageWidth, CancellationToken ct);
    Task<ResultWrapper<Slide>> CreatePresentationImageForSlide(Slide slide, CancellationToken ct);
    Task<ResultWrapper<BitmapSource>> CreateThumbnailWithOverlayAsync(string inputPath, int targetWidth, CancellationToken ct, bool isAudio = false);
    void ManageImageBuffer(IList<Slide> slides, int currentIndex, CancellationToken ct);
    BitmapSource GetCachedPresentationBitmap(Slide slide);
}
