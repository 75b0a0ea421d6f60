/*
 * Builds a MediaFile and its Slides from one file path, choosing a pipeline by extension. Audio
 * and video become a single slide with a 400-pixel thumbnail and a presentation-width image, and
 * FFProbe adds duration, bitrate and frame size when it can. Photos and slideshows go straight to
 * the slide creator. Documents are converted to PDF, PDFs to page images, and those images become
 * slides. PowerPoint decks are rendered to images, paired with speaker notes, and interleaved with
 * extra slides for embedded media. Generated bitmaps are saved as PNGs in the temp folder, named
 * by parent ID, slide ID and suffix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using MiteZo.Model;
using CommunityToolkit.Mvvm.Messaging;
using FFMpegCore;
using Microsoft.Extensions.Logging;

namespace MiteZo.Services;

public class MediaFileService : BaseService<MediaFileService>, IMediaFileService
{
    private readonly ISlideCreatorService _slideCreatorService;
    private readonly IMediaConverterService _mediaConverterService;
    /// <summary>
    /// Copied from AppSettings.MiteZoTempPath at construction; SaveSlideBitmapAsync writes here,
    /// while the converter calls read the same setting through _appSettings.
    /// </summary>
    private readonly string _tempPath;

    private readonly AppSettings _appSettings;
    private readonly ISystemIOService _systemIOService;
    private readonly ISettingsService _settingsService;

    /// <summary>
    /// CreateMediaFile tests these sets in a fixed order: audio, photo/slideshow, video, document,
    /// PowerPoint, then PDF. An extension listed in two sets takes the first matching branch.
    /// </summary>
    private static readonly HashSet<string> AudioFileExtensions = MediaExtensions.Audio;
    private static readonly HashSet<string> VideoFileExtensions = MediaExtensions.Video;
    private static readonly HashSet<string> PhotoFileExtensions = MediaExtensions.Photo;
    private static readonly HashSet<string> PDFFileExtensions = MediaExtensions.Pdf;
    private static readonly HashSet<string> DocumentFileExtensions = MediaExtensions.Document;
    private static readonly HashSet<string> PowerpointFileExtensions = MediaExtensions.Powerpoint;
    private static readonly HashSet<string> SlideshowFileExtensions = MediaExtensions.Slideshow;
    private static readonly HashSet<string> PlaylistFileExtensions = MediaExtensions.Playlist;

    public MediaFileService(
        ISlideCreatorService slideCreatorService,
        IMediaConverterService mediaConverterService,
        AppSettings appSettings, 
        ISystemIOService systemIOService,
        ISettingsService settingsService,
        ILogger<MediaFileService> logger) : base(logger)
    {
        _slideCreatorService = slideCreatorService;
        _mediaConverterService = mediaConverterService;
        _tempPath = appSettings.MiteZoTempPath;
        _appSettings = appSettings;
        _systemIOService = systemIOService;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Makes one slide for a media item pulled out of a PowerPoint deck. A cancelled or failed
    /// thumbnail throws, but a failed presentation image or duration probe only leaves those fields
    /// unset.
    /// </summary>
    private async Task<Slide> CreateEmbeddedMediaSlide(
        EmbeddedMediaReference embeddedMedia,
        Guid parentId,
        int slideId,
        CancellationToken ct)
    {
        var thumbResult = await _slideCreatorService.CreateThumbnailWithOverlayAsync(
            embeddedMedia.FilePath,
            400,
            ct);

        if (thumbResult.IsCancelled)
        {
            throw new OperationCanceledException();
        }

        if (!thumbResult.Success)
        {
            throw new InvalidOperationException(
                $"Failed to create embedded media thumbnail: {thumbResult.ErrorMessage}");
        }

        var slide = new Slide
        {
            ParentID = parentId,
            SlideID = slideId,
            FilePath = embeddedMedia.FilePath,
            SlideNotes = string.Empty
        };

        if (thumbResult.Data != null)
        {
            // The slide ID is part of the PNG file name, so two slides with the same parent and ID
            // would overwrite each other's images.
            var thumbPath = await SaveSlideBitmapAsync(
                thumbResult.Data,
                parentId,
                slideId,
                "thumb");
            slide.ThumbnailFilePath = thumbPath;
        }

        var presResult = await _slideCreatorService.CreateThumbnailWithOverlayAsync(
            embeddedMedia.FilePath,
            _settingsService.GetPresentationImageWidth(),
            ct);

        // Unlike the audio and video branches, a failed presentation image is tolerated here; the
        // slide just keeps no PresentationFilePath.
        if (presResult.Success && presResult.Data != null)
        {
            var presPath = await SaveSlideBitmapAsync(
                presResult.Data,
                parentId,
                slideId,
                "pres");
            slide.PresentationFilePath = presPath;
        }

        try
        {
            var info = await FFProbe.AnalyseAsync(embeddedMedia.FilePath, cancellationToken: ct);
            // The cast truncates toward zero, so a duration of 1234.9 ms is stored as 1234.
            slide.DurationMs = (long)info.Duration.TotalMilliseconds;
        }
        catch (Exception)
        {
            // Duration probe is best-effort
        }

        return slide;
    }

    /// <summary>
    /// Returns the built MediaFile inside a ResultWrapper; each branch reports failure or
    /// cancellation by throwing inside SafeExecuteAsync. The file index and count are only passed
    /// on to progress reports and converters.
    /// </summary>
    public async Task<ResultWrapper<MediaFile>> CreateMediaFile(string filePath, int currentFileIndex, int totalFileCount, IProgress<ConversionProgress>? progress, CancellationToken ct)
{
    return await SafeExecuteAsync(async () =>
    {
        // Checked once before any file access; later steps rely on the callee's cancellation
        // checks and the IsCancelled results.
        ct.ThrowIfCancellationRequested();

        // --- File existence pre‑check ---
        MediaFile mediaFile = new() { FilePath = filePath, IsEnabled = true };

        // The message names only the file, not its full path.
        if (!File.Exists(filePath))
            throw new FileNotFoundException(
                $"File does not exist: {_systemIOService.ExtractFilename(filePath)}");

        // --- Extension processing ---
        var extensionResult = _systemIOService.ExtractFileExtension(filePath);
        // The extension is looked up as returned, so its form must match the entries in the
        // MediaExtensions sets.
        if (string.IsNullOrEmpty(extensionResult))
            throw new NotSupportedException(
                $"Unknown file type for {_systemIOService.ExtractFilename(filePath)}");

        // --- Audio ---
        if (AudioFileExtensions.Contains(extensionResult))
        {
            // Task.Yield makes the rest of the branch continue asynchronously, so the caller gets
            // control back before any synchronous setup runs.
            await Task.Yield();
            mediaFile.MediaType = MiteZoMediaType.Audio;
            mediaFile.PlayerType = MediaPlayerType.VLC;
            // Audio yields exactly one slide, so progress is reported once as page 1 of 1.
            progress?.Report(new ConversionProgress
            {
                CurrentFileName = _systemIOService.ExtractFilename(filePath),
                CurrentPage = 1,
                TotalPages = 1,
                CurrentFileIndex = currentFileIndex,
                TotalFiles = totalFileCount
            });

            // The single slide uses ID 0 and an empty FilePath; the source path is kept on the
            // MediaFile.
            var newSlide = new Slide
            {
                ParentID = mediaFile.ID,
                SlideID = 0,
                FilePath = string.Empty
            };

            // Thumbnail
            var thumbResult = await _slideCreatorService.CreateThumbnailWithOverlayAsync(mediaFile.FilePath, 400, ct, true);
            // A cancelled or failed thumbnail aborts the whole file; only a null bitmap is
            // tolerated and leaves the thumbnail path unset.
            if (thumbResult.IsCancelled) throw new OperationCanceledException();
            if (!thumbResult.Success) throw new InvalidOperationException("Failed to create audio thumbnail");
            if (thumbResult.Data != null)
            {
                var thumbPath = await SaveSlideBitmapAsync(thumbResult.Data, mediaFile.ID, 0, "thumb");
                newSlide.ThumbnailFilePath = thumbPath;
            }

            // Presentation image (wide)
            var presResult = await _slideCreatorService.CreateThumbnailWithOverlayAsync(mediaFile.FilePath, _settingsService.GetPresentationImageWidth(), ct, true);
            if (presResult.IsCancelled) throw new OperationCanceledException();
            // Here a failed presentation image is fatal, unlike in CreateEmbeddedMediaSlide.
            if (!presResult.Success) throw new InvalidOperationException("Failed to create audio presentation image.");
            if (presResult.Data != null)
            {
                var presPath = await SaveSlideBitmapAsync(presResult.Data, mediaFile.ID, 0, "pres");
                newSlide.PresentationFilePath = presPath;
            }

            // Probe errors are swallowed so an unreadable header still yields a usable slide.
            // DurationMs stays at its default, and BitRateBps is set only for a positive bitrate.
            try
            {
                var info = await FFProbe.AnalyseAsync(mediaFile.FilePath, cancellationToken: ct);
                newSlide.DurationMs = (long)info.Duration.TotalMilliseconds;
                if (info.Format.BitRate is > 0)
                {
                    mediaFile.BitRateBps = info.Format.BitRate;
                }
            }
            catch (Exception) { /* best‑effort */ }

            mediaFile.AssociatedSlides.Add(newSlide);
            return mediaFile;
        }

        // --- Photos & Slideshow ---
        if (PhotoFileExtensions.Contains(extensionResult) || SlideshowFileExtensions.Contains(extensionResult))
        {
            // Photos and slideshows share one path and differ only in MediaType; both are shown by
            // the image player.
            await Task.Yield();
            if (PhotoFileExtensions.Contains(extensionResult))
            {
                mediaFile.MediaType = MiteZoMediaType.Image;
            }
            else
            {
                mediaFile.MediaType = MiteZoMediaType.Slideshow;
            }
            mediaFile.PlayerType = MediaPlayerType.WindowsImage;

            // The slide creator call starts on a thread-pool thread. It gets a one-element list
            // and the progress reporter, so it reports pages itself.
            var slidesResult = await Task.Run(() =>
                _slideCreatorService.CreateSlidesWithThumbnail(
                    [filePath], mediaFile.ID, currentFileIndex, totalFileCount, ct, progress)
            );

            if (slidesResult.IsCancelled) throw new OperationCanceledException();
            if (!slidesResult.Success) throw new InvalidOperationException($"Slide creation failed: {slidesResult.ErrorMessage}");

            foreach (Slide si in slidesResult.Data!)
            {
                mediaFile.AssociatedSlides.Add(si);
            }
            return mediaFile;
        }

        // --- Video ---
        if (VideoFileExtensions.Contains(extensionResult))
        {
            // Same single-slide flow as audio, except the thumbnail calls omit the trailing true
            // argument and the probe also reads the frame size.
            await Task.Yield();
            mediaFile.MediaType = MiteZoMediaType.Video;
            mediaFile.PlayerType = MediaPlayerType.VLC;
            progress?.Report(new ConversionProgress
            {
                CurrentFileName = _systemIOService.ExtractFilename(filePath),
                CurrentPage = 1,
                TotalPages = 1,
                CurrentFileIndex = currentFileIndex,
                TotalFiles = totalFileCount
            });

            var newSlide = new Slide
            {
                ParentID = mediaFile.ID,
                SlideID = 0,
                FilePath = string.Empty
            };

            var thumbResult = await _slideCreatorService.CreateThumbnailWithOverlayAsync(mediaFile.FilePath, 400, ct);
            if (thumbResult.IsCancelled) throw new OperationCanceledException();
            if (!thumbResult.Success) throw new InvalidOperationException("Failed to create video thumbnail");
            if (thumbResult.Data != null)
            {
                var thumbPath = await SaveSlideBitmapAsync(thumbResult.Data, mediaFile.ID, 0, "thumb");
                newSlide.ThumbnailFilePath = thumbPath;
            }

            var presResult = await _slideCreatorService.CreateThumbnailWithOverlayAsync(mediaFile.FilePath, _settingsService.GetPresentationImageWidth(), ct);
            if (presResult.IsCancelled) throw new OperationCanceledException();
            if (!presResult.Success) throw new InvalidOperationException("Failed to create video presentation image.");
            if (presResult.Data != null)
            {
                var presPath = await SaveSlideBitmapAsync(presResult.Data, mediaFile.ID, 0, "pres");
                newSlide.PresentationFilePath = presPath;
            }

            try
            {
                var info = await FFProbe.AnalyseAsync(mediaFile.FilePath, cancellationToken: ct);
                newSlide.DurationMs = (long)info.Duration.TotalMilliseconds;
                if (info.Format.BitRate is > 0)
                {
                    mediaFile.BitRateBps = info.Format.BitRate;
                }
                var video = info.PrimaryVideoStream;
                // The property pattern skips a null video stream and sets width and height only
                // when both are positive.
                if (video is { Width: > 0, Height: > 0 })
                {
                    mediaFile.VideoWidth = video.Width;
                    mediaFile.VideoHeight = video.Height;
                }
            }
            catch (Exception) { /* best‑effort */ }
            mediaFile.AssociatedSlides.Add(newSlide);
            return mediaFile;
        }

        // --- Document (DOC/X → PDF → images) ---
        if (DocumentFileExtensions.Contains(extensionResult))
        {
            await Task.Yield();
            mediaFile.MediaType = MiteZoMediaType.Document;
            mediaFile.PlayerType = MediaPlayerType.WindowsImage;

            // The Word file is converted to a PDF in the temp folder; its Data is the PDF path
            // used in the next step.
            var pdfResult = await _mediaConverterService.ConvertDOCToPDF(
                filePath, _appSettings.MiteZoTempPath, currentFileIndex, totalFileCount, ct, progress);
            if (pdfResult.IsCancelled) throw new OperationCanceledException();
            if (!pdfResult.Success) throw new InvalidOperationException(pdfResult.ErrorMessage);

            var imagesResult = await _mediaConverterService.ConvertPDFToImages(
                pdfResult.Data!, _appSettings.MiteZoTempPath, currentFileIndex, totalFileCount, ct, progress);
            if (imagesResult.IsCancelled) throw new OperationCanceledException();
            if (!imagesResult.Success) throw new InvalidOperationException(imagesResult.ErrorMessage);

            // No progress reporter is passed here, so slide creation for documents reports no page
            // progress.
            var slidesResult = await _slideCreatorService.CreateSlidesWithThumbnail(
                imagesResult.Data!, mediaFile.ID, currentFileIndex, totalFileCount, ct); 
            if (slidesResult.IsCancelled) throw new OperationCanceledException();
            // A failed slide build is only logged; the document is still returned, possibly with
            // no slides.
            if (!slidesResult.Success)
            {
                _logger.LogWarning("MediaFileService: error creating slides for document.");
            }
            else if (slidesResult.Data != null)
            {
                foreach (Slide si in slidesResult.Data)
                {
                    mediaFile.AssociatedSlides.Add(si);
                }
            }
            return mediaFile;
        }

        // --- PowerPoint ---
        if (PowerpointFileExtensions.Contains(extensionResult))
        {
            await Task.Yield();
            mediaFile.MediaType = MiteZoMediaType.Powerpoint;
            mediaFile.PlayerType = MediaPlayerType.WindowsImage;

            // Order matters: render page images, read notes, build slides with notes, extract
            // embedded media, then merge so each media item follows its source slide.
            var pptResult = await _mediaConverterService.ConvertPowerPointToImages(
                filePath, _appSettings.MiteZoTempPath, currentFileIndex, totalFileCount, ct, progress);
            if (pptResult.IsCancelled) throw new OperationCanceledException();
            if (!pptResult.Success) throw new InvalidOperationException(pptResult.ErrorMessage);

            var notesResult = await _mediaConverterService.GetPptxNotes(filePath, ct);
            if (notesResult.IsCancelled) throw new OperationCanceledException();
            if (!notesResult.Success) throw new InvalidOperationException(notesResult.ErrorMessage);

            var slidesResult = await _slideCreatorService.CreateSlidesWithThumbnail(
                pptResult.Data!, mediaFile.ID, currentFileIndex, totalFileCount, ct, null, notesResult.Data);
            if (slidesResult.IsCancelled) throw new OperationCanceledException();
            if (!slidesResult.Success) throw new InvalidOperationException(slidesResult.ErrorMessage);

            var embeddedResult = await _mediaConverterService.ExtractEmbeddedMediaFromPowerPoint(
                filePath,
                _appSettings.MiteZoTempPath,
                ct);
            if (embeddedResult.IsCancelled) throw new OperationCanceledException();
            if (!embeddedResult.Success) throw new InvalidOperationException(embeddedResult.ErrorMessage);

            var baseSlides = slidesResult.Data ?? new List<Slide>();
            // At this point SlideID still holds the original deck index. If IDs repeat, the first
            // slide wins.
            var baseSlidesByOriginalIndex = baseSlides
                .GroupBy(slide => slide.SlideID)
                .ToDictionary(group => group.Key, group => group.First());

            // Embedded items are grouped by the deck slide they sit on, keeping their extraction
            // order within each slide.
            var embeddedBySlide = (embeddedResult.Data ?? new List<EmbeddedMediaReference>())
                .GroupBy(item => item.SlideIndex)
                .ToDictionary(group => group.Key, group => group.ToList());
            // The loop bound is the largest of the rendered image count and each map's highest
            // index plus one, so nothing is skipped when the counts disagree. Example: 10 images
            // and media on index 12 give 13 iterations.
            int totalPptSlides = pptResult.Data?.Count ?? 0;
            if (baseSlidesByOriginalIndex.Count > 0)
            {
                totalPptSlides = Math.Max(totalPptSlides, baseSlidesByOriginalIndex.Keys.Max() + 1);
            }

            if (embeddedBySlide.Count > 0)
            {
                totalPptSlides = Math.Max(totalPptSlides, embeddedBySlide.Keys.Max() + 1);
            }

            var mergedSlides = new List<Slide>();
            // Rebuilds the slide list in deck order with renumbered IDs. Example: three slides
            // with two videos on slide 1 give IDs 0 (slide 0), 1 (slide 1), 2 and 3 (videos), 4
            // (slide 2).
            for (int originalPptSlideIndex = 0; originalPptSlideIndex < totalPptSlides; originalPptSlideIndex++)
            {
                ct.ThrowIfCancellationRequested();

                if (baseSlidesByOriginalIndex.TryGetValue(originalPptSlideIndex, out var baseSlide))
                {
                    // The base slide's SlideID is overwritten with its merged position, so the
                    // original deck index is no longer on the slide.
                    baseSlide.SlideID = mergedSlides.Count;
                    mergedSlides.Add(baseSlide);
                }

                // An index without a rendered slide can still add its embedded media slides.
                if (!embeddedBySlide.TryGetValue(originalPptSlideIndex, out var embeddedItems))
                {
                    continue;
                }

                foreach (var embeddedItem in embeddedItems)
                {
                    // The merged list's count serves as the new slide's ID, which also goes into
                    // its PNG file names.
                    var embeddedSlide = await CreateEmbeddedMediaSlide(
                        embeddedItem,
                        mediaFile.ID,
                        mergedSlides.Count,
                        ct);
                    mergedSlides.Add(embeddedSlide);
                }
            }

            foreach (Slide si in mergedSlides)
            {
                mediaFile.AssociatedSlides.Add(si);
            }
            return mediaFile;
        }

        // --- PDF ---
        if (PDFFileExtensions.Contains(extensionResult))
        {
            await Task.Yield();
            mediaFile.MediaType = MiteZoMediaType.Pdf;
            mediaFile.PlayerType = MediaPlayerType.WindowsImage;

            // PDFs skip the DOC conversion and go straight to page images; a failed slide build is
            // only logged, as for documents.
            var imagesResult = await _mediaConverterService.ConvertPDFToImages(
                filePath, _appSettings.MiteZoTempPath, currentFileIndex, totalFileCount, ct, progress);
            if (imagesResult.IsCancelled) throw new OperationCanceledException();
            if (!imagesResult.Success) throw new InvalidOperationException(imagesResult.ErrorMessage);

            var slidesResult = await _slideCreatorService.CreateSlidesWithThumbnail(
                imagesResult.Data!, mediaFile.ID, currentFileIndex, totalFileCount, ct);
            if (slidesResult.IsCancelled) throw new OperationCanceledException();
            if (!slidesResult.Success)
            {
                _logger.LogWarning("MediaFileService: error creating slides for PDF.");
            }
            else if (slidesResult.Data != null)
            {
                foreach (Slide si in slidesResult.Data)
                {
                    mediaFile.AssociatedSlides.Add(si);
                }
            }
            return mediaFile;
        }

        // --- Unknown extension (reachable if extension processor doesn't list this type) ---
        throw new NotSupportedException($"Unidentified file type for {_systemIOService.ExtractFilename(filePath)}");
    }, string.Empty);
}

    
    /// <summary>
    /// Encodes the bitmap as PNG on a thread-pool thread and returns the final path, for example
    /// "&lt;parent ID as 32 hex digits&gt;_3_pres.png" in the temp folder.
    /// </summary>
    private async Task<string> SaveSlideBitmapAsync(BitmapSource bitmap, Guid parentId, int slideId, string suffix)
{
    return await Task.Run(() =>
    {
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(_tempPath);

        string filename = $"{parentId:N}_{slideId}_{suffix}.png";
        string path = Path.Combine(_tempPath, filename);
        // The PNG is written to a .tmp file first, so a partly written image never sits under the
        // final name.
        string tempPath = path + ".tmp";

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        // FileMode.Create truncates any .tmp file left behind earlier. FileShare.Read lets other
        // readers open it while it is being written.
        using (FileStream fs = System.IO.File.Open(tempPath, FileMode.Create, FileAccess.Write, FileShare.Read))
        {
            encoder.Save(fs);
        }

        // File.Move without an overwrite flag throws when the target exists, so an earlier image
        // with the same name is deleted first.
        if (File.Exists(path))
            File.Delete(path);

        File.Move(tempPath, path);
        return path;
    });
}

}
