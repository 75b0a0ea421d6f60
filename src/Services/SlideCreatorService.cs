/*
 * Turns a list of image, audio or video files into slides with JPEG thumbnails saved in a temp
 * folder, and builds larger presentation images for slides on demand. Images are decoded through
 * WPF with EXIF rotation. Audio and video are probed with FFProbe, a single frame is pulled by
 * FFmpeg, and a bar showing type and duration is drawn over it, with a built-in icon as fallback.
 * Presentation bitmaps are kept in a dictionary keyed by parent ID and slide ID, guarded by a lock
 * on itself. ManageImageBuffer trims that cache to a window around the current slide and starts
 * background builds for its neighbours, while two semaphores limit how many builds run at once.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using MiteZo.Helpers;
using MiteZo.Model;
using DocumentFormat.OpenXml.Packaging;
using FFMpegCore;
using Microsoft.Extensions.Logging;
using Syncfusion.DocIO.DLS;
using Syncfusion.DocIORenderer;
using Syncfusion.Pdf;
using Syncfusion.PdfToImageConverter;
using BitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder;

namespace MiteZo.Services
{
    public class SlideCreatorService : BaseService<SlideCreatorService>, ISlideCreatorService, IDisposable
    {
        private readonly ISystemIOService _systemIOService;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Allows up to three presentation builds at once for calls made with
        /// CancellationToken.None.
        /// </summary>
        private readonly SemaphoreSlim _presentationLoadSemaphore = new(3, 3);
        /// <summary>
        /// Lets one presentation build run at a time for calls made with any other token, which
        /// includes the prefetch calls from ManageImageBuffer.
        /// </summary>
        private readonly SemaphoreSlim _playbackSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Presentation bitmaps by (ParentID, SlideID); every read and write takes a lock on this
        /// dictionary, since prefetch tasks fill it from pool threads.
        /// </summary>
        private readonly Dictionary<(Guid, int), BitmapSource> _presentationCache = new();
        /// <summary>
        /// Source for the current prefetch round; each ManageImageBuffer call cancels and replaces
        /// it under _prefetchCtsLock, so builds started for an older position stop.
        /// </summary>
        private CancellationTokenSource _prefetchCts;
        private readonly object _prefetchCtsLock = new object();
        /// <summary>
        /// Pixel width for list thumbnails, as opposed to the width from settings used for
        /// presentation images.
        /// </summary>
        private readonly int THUMBNAIL_IMAGE_WIDTH = 400;

        //media file extensions which get a frame thumbnail with duration overlay
        private static readonly HashSet<string> MediaFileExtensions =
            new HashSet<string>(MediaExtensions.Audio.Concat(MediaExtensions.Video), StringComparer.OrdinalIgnoreCase);

        private readonly string _tempPath; 
        public SlideCreatorService(ISystemIOService systemIOService, AppSettings appSettings, ISettingsService settingsService, Microsoft.Extensions.Logging.ILogger<SlideCreatorService> logger) : base(logger)
        {
            _systemIOService = systemIOService;
            _settingsService = settingsService;
            // Folder for saved thumbnail and presentation JPEGs; SaveBitmapToTempAsync creates it
            // when missing.
            _tempPath = appSettings.MiteZoTempPath;
        }

        /// <summary>
        /// Builds one slide per path, with SlideID set to the path's index, and returns only the
        /// slides whose thumbnail succeeded, sorted by SlideID. All tasks start at once, but the
        /// local semaphore lets them run one at a time, so CurrentPage in the progress report
        /// counts finished files, e.g. 3 of 10 after the third completes. fileIndex and totalFiles
        /// pass through to the report unchanged.
        /// </summary>
        public async Task<ResultWrapper<List<Slide>>> CreateSlidesWithThumbnail(List<string> filePaths, Guid parentID, int fileIndex, int totalFiles, CancellationToken ct, IProgress<ConversionProgress> progress = null, List<string> slideNotes = null)
        {
            return await SafeExecuteAsync(async () =>
            {
                // Local to this call, so separate calls to this method do not hold each other
                // back.
                using var semaphore = new SemaphoreSlim(1); // nur 1 Datei gleichzeitig

                int completedCount = 0;
                int totalCount = filePaths.Count;

                var taskList = filePaths.Select((path, index) => Task.Run(async () =>
                {
                    await semaphore.WaitAsync();
                    try
                    {
                        // Checked after the wait so files still queued stop as soon as the token
                        // is cancelled.
                        ct.ThrowIfCancellationRequested();

                        var slide = new Slide
                        {
                            FilePath = path,
                            SlideID = index,
                            ParentID = parentID,
                        };
                        // Notes pair with paths by index; a shorter notes list leaves the later
                        // slides without notes.
                        if (slideNotes != null && index < slideNotes.Count)
                        {
                            slide.SlideNotes = slideNotes[index];
                        }

                        string fileName = _systemIOService.ExtractFilename(path);
                        var thumb = await CreateThumbnailImageAsync(slide, ct);

                        // Interlocked because the tasks run on pool threads; the value counts
                        // completions within this call only.
                        int done = Interlocked.Increment(ref completedCount);

                        progress?.Report(new ConversionProgress
                        {
                            CurrentFileName = fileName,
                            CurrentPage = done,
                            TotalPages = totalCount,
                            CurrentFileIndex = fileIndex,
                            TotalFiles = totalFiles
                        });

                        return thumb;
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));

                // A failed thumbnail drops just that slide; since SlideID keeps the original
                // index, gaps can appear, e.g. IDs 0, 1, 3 when the third file failed.
                var slides = (await Task.WhenAll(taskList))
                                .Where(r => r.Success && r.Data != null)
                                .Select(r => r.Data)
                                .OrderBy(s => s.SlideID)
                                .ToList();

                return slides;
            }, "Failed to create slides with thumbnails");
        }
        /// <summary>
        /// Fills in ThumbnailFilePath on the given slide and returns it. Media extensions take the
        /// frame-with-overlay path and all other files the plain image path, both at
        /// THUMBNAIL_IMAGE_WIDTH, and the bitmap is saved as
        /// "&lt;parent&gt;_&lt;slide&gt;_thumb.jpg".
        /// </summary>
        private async Task<ResultWrapper<Slide>> CreateThumbnailImageAsync(Slide slide, CancellationToken ct)
        {
            return await SafeExecuteAsync(async () =>
            {
                // Checked up front so a missing file fails with its own path rather than somewhere
                // inside a decoder or FFProbe.
                if (!File.Exists(slide.FilePath))
                    throw new FileNotFoundException("Thumbnail source file not found.", slide.FilePath);

                // Audio and video get a frame with the duration overlay, as in the presentation image.
                var thumbConvertion = MediaFileExtensions.Contains(Path.GetExtension(slide.FilePath))
                    ? await CreateThumbnailWithOverlayAsync(slide.FilePath, THUMBNAIL_IMAGE_WIDTH, ct)
                    : await ConvertImageToBitmap(new Uri(slide.FilePath), THUMBNAIL_IMAGE_WIDTH, ct);
                if (!thumbConvertion.Success)
                    throw new Exception(thumbConvertion.ErrorMessage);

                // The same parent and slide ID overwrite the earlier thumbnail file.
                var path = await SaveBitmapToTempAsync(thumbConvertion.Data, slide.ParentID, slide.SlideID, "thumb");
                slide.ThumbnailFilePath = path;
                return slide;
            }, $"Failed to load thumbnail for: {slide.FilePath}");
        }
        /// <summary>
        /// Reads pixel size and EXIF orientation without decoding pixels (DelayCreation).
        /// Orientation 6 maps to 90°, 3 to 180° and 8 to 270°; every other value, mirrored ones
        /// included, and a missing tag give Rotate0. Any failure is logged and returns Rotate0 with
        /// a size of 0×0.
        /// </summary>
        private (Rotation rotation, int width, int height) GetImageInfo(Stream imageStream)
        {
            try
            {
                // The caller may already have read from the stream, and the frame must start at
                // byte zero.
                imageStream.Position = 0;
                var decoder = BitmapFrame.Create(imageStream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                int rawWidth = decoder.PixelWidth;
                int rawHeight = decoder.PixelHeight;

                if (decoder.Metadata is BitmapMetadata metadata &&
                    metadata.ContainsQuery("System.Photo.Orientation"))
                {
                    object value = metadata.GetQuery("System.Photo.Orientation");
                    if (value != null)
                    {
                        ushort orientation = Convert.ToUInt16(value);
                        Rotation rotation = orientation switch
                        {
                            6 => Rotation.Rotate90,
                            3 => Rotation.Rotate180,
                            8 => Rotation.Rotate270,
                            _ => Rotation.Rotate0
                        };
                        return (rotation, rawWidth, rawHeight);
                    }
                }
                return (Rotation.Rotate0, rawWidth, rawHeight);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("SlideCreatorService: Could not read image metadata, defaulting to Rotate0. Error: {Message}", ex.Message);
                return (Rotation.Rotate0, 0, 0);
            }
        }

        /// <summary>
        /// Decodes an image from a pack resource or a local file, scaled so it is imageWidth pixels
        /// wide after rotation, and returns a frozen bitmap. The work runs on the thread pool, and
        /// the token is checked both before and after the hop.
        /// </summary>
        public async Task<ResultWrapper<BitmapSource>> ConvertImageToBitmap(Uri imageUri, int imageWidth, CancellationToken ct)
        {

            return await SafeExecuteAsync(async () =>
            {
                ct.ThrowIfCancellationRequested();

                return await Task.Run(() =>
                {
                    ct.ThrowIfCancellationRequested();

                    // Stream für beide Varianten holen
                    Stream imageStream;

                    // pack URIs are read from the application's resources; any other non-file
                    // scheme, e.g. http, is refused.
                    if (imageUri.Scheme == "pack")
                    {
                        var res = Application.GetResourceStream(imageUri);
                        if (res == null)
                            throw new InvalidOperationException($"Pack resource not found: {imageUri}");
                        imageStream = res.Stream;
                    }
                    else if (imageUri.IsFile)
                    {
                        imageStream = File.OpenRead(imageUri.LocalPath);
                    }
                    else
                    {
                        throw new NotSupportedException($"URI scheme '{imageUri.Scheme}' is not supported.");
                    }

                    // Disposes the stream on every exit, including the own-decoder path.
                    using (imageStream)
                    {
                        // When ImageFileDecoder claims the file, its result is returned as is and
                        // the WPF path below, with its rotation handling, is skipped.
                        if (imageUri.IsFile && ImageFileDecoder.NeedsOwnDecoder(imageUri.LocalPath, imageStream))
                        {
                            return ImageFileDecoder.DecodeOwn(imageUri.LocalPath, imageWidth);
                        }

                        var imageInfo = GetImageInfo(imageStream);
                        Rotation rotation = imageInfo.rotation;
                        int rawWidth = imageInfo.width;
                        int rawHeight = imageInfo.height;
                        // GetImageInfo moved the stream, so it is rewound before BitmapImage reads
                        // it.
                        imageStream.Position = 0;

                        // A quarter turn on an image that is already taller than wide would make
                        // it landscape; e.g. raw 3000×4000 with orientation 6 keeps Rotate0. The
                        // width check keeps the 0×0 failure result out of this branch.
                        if (rotation == Rotation.Rotate90 || rotation == Rotation.Rotate270)
                        {
                            if (rawHeight > rawWidth && rawWidth > 0)
                            {
                                _logger.LogWarning(
                                    "Stale EXIF orientation detected for {Uri} (raw {W}x{H} is already portrait). Ignoring rotation.",
                                    imageUri, rawWidth, rawHeight);
                                rotation = Rotation.Rotate0;
                            }
                        }

                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        // The raw height becomes the shown width after a quarter turn, so decoding
                        // by height keeps the result imageWidth wide.
                        if (rotation == Rotation.Rotate90 || rotation == Rotation.Rotate270)
                            bitmapImage.DecodePixelHeight = imageWidth;
                        else
                            bitmapImage.DecodePixelWidth = imageWidth;
                        bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        // OnLoad reads everything during EndInit, so the stream can be closed when
                        // the using block ends; IgnoreImageCache keeps a rewritten file from being
                        // served from an earlier decode.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.StreamSource = imageStream;
                        bitmapImage.Rotation = rotation;
                        bitmapImage.EndInit();
                        // Frozen so the bitmap, built on a pool thread, can be used from the UI
                        // thread.
                        bitmapImage.Freeze();
                        return bitmapImage;
                    }
                }, ct);
            }, string.Empty);

        }


        /// <summary>
        /// Entry point for one slide's presentation image. A token that is not
        /// CancellationToken.None marks the call as live playback, which uses the one-slot
        /// semaphore with a 3-second wait; CancellationToken.None uses the three-slot semaphore
        /// with a 5-second wait.
        /// </summary>
        public async Task<ResultWrapper<Slide>> CreatePresentationImageForSlide(
            Slide slide,
            CancellationToken ct)
        {
            //Operation is cancled with "CancellationToken.None" cancleation token so that this function is never prohibited to operate
            bool isLivePlayback = !ct.Equals(CancellationToken.None);
            return await CreatePresentationImageCoreAsync(slide, ct, isLivePlayback);
        }

        /// <summary>
        /// Returns the slide unchanged when its bitmap is cached, its presentation file already
        /// exists, or no semaphore slot frees up within the timeout. Otherwise builds the bitmap at
        /// the width from settings, caches it and saves it as
        /// "&lt;parent&gt;_&lt;slide&gt;_pres.jpg". Failures and cancellation inside the build are
        /// logged or ignored and still return the slide, so callers check PresentationFilePath or
        /// the cache rather than the result.
        /// </summary>
        private async Task<ResultWrapper<Slide>> CreatePresentationImageCoreAsync(
            Slide slide, CancellationToken ct, bool isLivePlayback)
        {
            return await SafeExecuteAsync(async () =>
            {
                if (slide == null)
                    throw new Exception($"Given slide was null.");
                if (string.IsNullOrEmpty(slide.FilePath))
                    throw new Exception($"Given slide has no filepath.");

                ct.ThrowIfCancellationRequested();

                var cacheKey = (slide.ParentID, slide.SlideID);
                lock (_presentationCache)
                {
                    // A cache hit returns without touching PresentationFilePath.
                    if (_presentationCache.ContainsKey(cacheKey)) return slide;
                }

                if (!string.IsNullOrEmpty(slide.PresentationFilePath) && File.Exists(slide.PresentationFilePath))
                    return slide;

                var semaphore = isLivePlayback ? _playbackSemaphore : _presentationLoadSemaphore;
                var waitTimeout = isLivePlayback ? 3000 : 5000;

                // A timeout returns the slide without an image; a token cancelled while waiting
                // throws before the try, so Release is not reached for a slot that was never
                // taken.
                if (!await semaphore.WaitAsync(waitTimeout, ct)) return slide;

                try
                {
                    // Checked again because another call may have written the file while this one
                    // waited for a slot.
                    if (!string.IsNullOrEmpty(slide.PresentationFilePath) &&
                        File.Exists(slide.PresentationFilePath))
                        return slide;

                    string extension = Path.GetExtension(slide.FilePath);
                    BitmapSource bitmap = null;

                    if (MediaFileExtensions.Contains(extension))
                    {
                        var thumbResult = await CreateThumbnailWithOverlayAsync(
                            slide.FilePath,
                            _settingsService.GetPresentationImageWidth(),
                            ct);
                        if (!thumbResult.Success)
                        {
                            _logger.LogWarning("Presentation image failed for {Path}: {Msg}", slide.FilePath, thumbResult.ErrorMessage);
                        }
                        else
                            bitmap = thumbResult.Data;
                    }
                    else
                    {
                        var convertResult = await ConvertImageToBitmap(
                            new Uri(slide.FilePath),
                            _settingsService.GetPresentationImageWidth(),
                            ct);
                        if (!convertResult.Success)
                        {
                            _logger.LogWarning("Presentation image failed for {Path}: {Msg}", slide.FilePath, convertResult.ErrorMessage);
                        }
                        else
                            bitmap = convertResult.Data;
                    }

                    // Cached before saving, so GetCachedPresentationBitmap can return it while the
                    // JPEG is still being written.
                    if (bitmap != null)
                    {
                        lock (_presentationCache)
                        {
                            _presentationCache[cacheKey] = bitmap;
                        }
                        var path = await SaveBitmapToTempAsync(bitmap, slide.ParentID, slide.SlideID, "pres");
                        slide.PresentationFilePath = path;
                    }
                }
                catch (OperationCanceledException) { /* نادیده می‌گیریم */ }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        "CreatePresentationImageForSlide exception for {Path}: {Msg}",
                        slide.FilePath, ex.Message);
                }
                finally { semaphore.Release(); }

                // Reached on success, on a logged failure and after cancellation alike.
                return slide;
            }, string.Empty);
        }

        //This functions is using some private helperfunctions
        public async Task<ResultWrapper<BitmapSource>> CreateThumbnailWithOverlayAsync(
            string inputPath, int targetWidth, CancellationToken ct, bool isAudio = false)
        {
            // Builds a picture for an audio or video file at targetWidth with the duration bar
            // drawn in. Files with no video stream get the music icon, or throw when they have no
            // audio stream either. With video, a frame at 1 second is tried first and then a grab
            // from the start; if both fail, the music or video icon is used. Cancellation is
            // rethrown, and the temporary JPEG is deleted on every exit.
            return await SafeExecuteAsync<BitmapSource>(async () =>
            {
                // Runs outside the inner try, so a probe failure is not turned into an icon, and
                // mediaInfo is available in the catch.
                var mediaInfo = await FFProbe.AnalyseAsync(inputPath, cancellationToken: ct);
                bool hasVideo = mediaInfo.VideoStreams.Any();

                // An audio file with embedded cover art has a video stream, so it gets its picture
                // but keeps the Audio label.
                isAudio = isAudio || MediaExtensions.Audio.Contains(Path.GetExtension(inputPath));
                var overlayType = isAudio ? MediaOverlayType.Audio : MediaOverlayType.Video;

                if (!hasVideo)
                {
                    if (mediaInfo.PrimaryAudioStream != null)
                    {
                        var musicIcon = GetDefaultMusicIcon(targetWidth);
                        return AddDurationOverlay(musicIcon, mediaInfo.Duration, MediaOverlayType.Audio);
                    }

                    throw new Exception("File contains no valid image or video streams.");
                }

                // A new GUID per call keeps parallel extractions from sharing one file in the
                // system temp folder.
                var tempFile = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.jpg");
                try
                {
                    // Attached pictures and zero-duration files skip the seek and go straight to
                    // the grab from the start below.
                    if (mediaInfo.Duration.TotalSeconds > 0 && !IsAttachedPicture(mediaInfo))
                    {
                        // E.g. a 10-second clip is captured at 1 s and a 0.6-second clip at 0,
                        // since a seek past its end would yield no frame.
                        var captureTime = mediaInfo.Duration.TotalSeconds > 1
                            ? TimeSpan.FromSeconds(1)
                            : TimeSpan.Zero;

                        // iw*sar first stretches the width by the sample aspect ratio, e.g.
                        // 720×576 with SAR 16:15 becomes 768×576; then scale to targetWidth with
                        // -2 picks an even height that keeps the aspect, 400×300 here.
                        await FFMpegArguments
                            .FromFileInput(inputPath, true, opt => opt.WithStartTime(captureTime))
                            .OutputToFile(tempFile, true, opt => opt
                                .WithVideoCodec("mjpeg")
                                .WithCustomArgument("-frames:v 1")
                                .WithCustomArgument($"-vf scale=iw*sar:ih,setsar=1,scale={targetWidth}:-2")) // iw*sar:ih entzerrt anamorphisches Bildmaterial
                            .CancellableThrough(ct)
                            .ProcessAsynchronously();

                        if (File.Exists(tempFile))
                        {
                            var frameResult = await ConvertImageToBitmap(new Uri(tempFile), targetWidth, ct);
                            if (frameResult.Success && frameResult.Data != null)
                            {
                                return AddDurationOverlay(frameResult.Data, mediaInfo.Duration, overlayType);
                            }
                        }
                    }

                    // Second try, from the start of the file without seeking, reached when the
                    // seek was skipped or gave no readable frame; -update 1 tells FFmpeg's image
                    // writer to keep overwriting the one output file.
                    await FFMpegArguments
                            .FromFileInput(inputPath, true, null)
                            .OutputToFile(tempFile, true, opt => opt
                                .WithVideoCodec("mjpeg")
                                .WithCustomArgument("-frames:v 1")
                                .WithCustomArgument("-update 1")
                                .WithCustomArgument($"-vf scale=iw*sar:ih,setsar=1,scale={targetWidth}:-2"))
                            .CancellableThrough(ct)
                            .ProcessAsynchronously();

                    if (!File.Exists(tempFile))
                    {
                        throw new InvalidOperationException("FFmpeg did not produce a picture.");
                    }

                    var grabResult = await ConvertImageToBitmap(new Uri(tempFile), targetWidth, ct);
                    if (!grabResult.Success || grabResult.Data == null)
                    {
                        throw new InvalidOperationException(grabResult.ErrorMessage ?? "The picture FFmpeg produced could not be read.");
                    }

                    return AddDurationOverlay(grabResult.Data, mediaInfo.Duration, overlayType);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // The probe succeeded but no frame could be made, so the icon still carries
                    // the probed duration.
                    _logger.LogWarning(ex,
                        "Could not make a thumbnail for {Path}; showing the {Kind} icon instead.",
                        inputPath, isAudio ? "music" : "video");

                    var icon = isAudio ? GetDefaultMusicIcon(targetWidth) : GetDefaultVideoIcon(targetWidth);
                    return AddDurationOverlay(icon, mediaInfo.Duration, overlayType);
                }
                finally
                {
                    // Runs even when cancellation is rethrown.
                    if (File.Exists(tempFile))
                        File.Delete(tempFile);
                }

            }, "Thumbnail extraction failed");
        }

        /// <summary>
        /// Tells whether the video stream is only an embedded picture (e.g. album art): it is flagged as
        /// attached picture, or it has no duration or a bitrate of zero.
        /// </summary>
        internal static bool IsAttachedPicture(IMediaAnalysis info)
        {
            // Falls back to the first video stream when no primary stream is set; no video stream
            // at all returns false.
            var video = info.PrimaryVideoStream ?? info.VideoStreams.FirstOrDefault();
            if (video == null) return false;

            if (video.Disposition != null &&
                video.Disposition.TryGetValue("attached_pic", out var attachedPic) &&
                attachedPic)
            {
                return true;
            }

            // A zero duration or a zero bitrate is also taken as a still picture.
            return video.Duration.TotalSeconds == 0 || video.BitRate == 0;
        }

        /// <summary>
        /// Draws the source at its pixel size, a translucent black bar along the bottom and centred
        /// white text such as "▶  Video   2:05", then renders this to a frozen bitmap of the same
        /// size.
        /// </summary>
        private BitmapSource AddDurationOverlay(BitmapSource source, TimeSpan duration, MediaOverlayType overlayType)
        {
            string label = overlayType == MediaOverlayType.Audio ? "♪" : "▶";
            string typeText = overlayType == MediaOverlayType.Audio ? "Audio" : "Video";
            // Durations of an hour or more show hours, e.g. 1:05:03; shorter ones show minutes and
            // seconds, e.g. 65 seconds becomes 1:05.
            string durationText = duration.TotalHours >= 1
                ? duration.ToString(@"h\:mm\:ss")
                : duration.ToString(@"m\:ss");
            string text = $"{label}  {typeText}   {durationText}";

            var probe = new FormattedText(
                text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI Semibold"),
                48,
                Brushes.White,
                1.0);
            // The text is measured at size 48, then the size is scaled so it spans half the image
            // width. For a 400×225 source and a 600-wide probe, 48 × 200 / 600 gives 16, inside
            // the clamp of 10 to 75 (a third of 225).
            double targetWidth = source.PixelWidth * 0.5;
            double fontSize = 48 * (targetWidth / probe.Width);
            fontSize = Math.Max(10, Math.Min(fontSize, source.PixelHeight / 3.0));

            var formattedText = new FormattedText(
                text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI Semibold"),
                fontSize,
                Brushes.White,
                1.0);

            // The bar is one line high plus 6 pixels of padding above and below; at size 16 that
            // is 30.4, so in a 225-high image the bar starts at 194.6.
            double barHeight = fontSize * 1.15 + 12;
            double barTop = source.PixelHeight - barHeight;
            double textX = (source.PixelWidth - formattedText.Width) / 2;
            // Below the top padding, the text moves down by half the gap between the line height
            // and its baseline, centring it in the band.
            double textY = barTop + 6 + (fontSize * 1.15 - formattedText.Baseline) / 2;

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                dc.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight));
                // An alpha of 200 out of 255 leaves the frame faintly visible under the bar.
                dc.DrawRectangle(
                    new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
                    null,
                    new Rect(0, barTop, source.PixelWidth, barHeight));
                dc.DrawText(formattedText, new Point(textX, textY));
            }

            // At 96 dpi one drawing unit equals one pixel, matching the PixelWidth-based
            // rectangles above.
            var rtb = new RenderTargetBitmap(
                source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Loads a file on the thread pool at a fixed 400-pixel width, keeping the file's pixel
        /// format, and returns it frozen.
        /// </summary>
        private async Task<BitmapSource> LoadBitmapFromFileAsync(string filePath)
        {
            return await Task.Run(() =>
            {
                var br = new BitmapImage();
                br.BeginInit();
                br.UriSource = new Uri(filePath);
                br.DecodePixelWidth = 400;
                br.CacheOption = BitmapCacheOption.OnLoad;
                br.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                br.EndInit();
                br.Freeze();
                return br;
            });
        }
        /// <summary>
        /// Loads the bundled audio picture scaled to targetWidth; OnLoad and Freeze let it be used
        /// from any thread.
        /// </summary>
        private static BitmapSource GetDefaultMusicIcon(int targetWidth)
        {
            var uri = new Uri("pack://application:,,,/images/Audio4.png");
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = uri;
            bmp.DecodePixelWidth = targetWidth;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        /// <summary>
        /// Works like the music icon, using the bundled video picture.
        /// </summary>
        private static BitmapSource GetDefaultVideoIcon(int targetWidth)
        {
            var uri = new Uri("pack://application:,,,/images/Video4.png");
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = uri;
            bmp.DecodePixelWidth = targetWidth;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        /// <summary>
        /// Keeps cached presentation bitmaps for the current slide, the four after it and the two
        /// before it; e.g. index 5 of 20 slides keeps 3 to 9 and drops the other cache entries for
        /// this list. It then starts builds for 6 to 9 and then 5 down to 3 without awaiting them.
        /// A null list or an out-of-range index does nothing.
        /// </summary>
        public void ManageImageBuffer(IList<Slide> slides, int currentIndex, CancellationToken ct)
        {
            if (slides == null || currentIndex < 0 || currentIndex >= slides.Count)
                return;

            CancellationToken prefetchToken;
            lock (_prefetchCtsLock)
            {
                _prefetchCts?.Cancel();
                _prefetchCts?.Dispose();
                // A cancellable caller token is linked in, so cancelling it also stops this round.
                // Either way the resulting token is never CancellationToken.None, so these
                // prefetch calls count as live playback and queue on the one-slot semaphore with a
                // 3-second wait.
                _prefetchCts = ct.CanBeCanceled ? CancellationTokenSource.CreateLinkedTokenSource(ct) : new CancellationTokenSource();
                prefetchToken = _prefetchCts.Token;
            }

            // 1. Cleanup Cache (Slides that are far away)
            for (int i = 0; i < slides.Count; i++)
            {
                // Only keys of slides in this list are removed; cache entries belonging to slides
                // of other lists stay.
                int dist = i - currentIndex;
                if (dist > 4 || dist < -2)
                {
                    var key = (slides[i].ParentID, slides[i].SlideID);
                    lock (_presentationCache)
                    {
                        _presentationCache.Remove(key);
                    }
                }
            }

            // 2. Prefetch (Fire and forget, semaphore will queue them)
            for (int i = currentIndex + 1; i <= currentIndex + 4; i++)
            {
                // Slides after the current one are started first, nearest first.
                if (i >= 0 && i < slides.Count && !string.IsNullOrEmpty(slides[i].FilePath))
                {
                    _ = CreatePresentationImageForSlide(slides[i], prefetchToken);
                }
            }

            // Then the current slide and up to two before it.
            for (int i = currentIndex; i >= currentIndex - 2; i--)
            {
                if (i >= 0 && i < slides.Count && !string.IsNullOrEmpty(slides[i].FilePath))
                {
                    _ = CreatePresentationImageForSlide(slides[i], prefetchToken);
                }
            }
        }

        /// <summary>
        /// Returns null for a null slide or when no bitmap is cached for its parent and slide ID.
        /// </summary>
        public BitmapSource GetCachedPresentationBitmap(Slide slide)
        {
            if (slide == null) return null;
            lock (_presentationCache)
            {
                _presentationCache.TryGetValue((slide.ParentID, slide.SlideID), out var bitmap);
                return bitmap;
            }
        }
        /// <summary>
        /// Encodes to JPEG at quality 85, writes it as "&lt;ParentID as 32 hex
        /// digits&gt;_&lt;slideId&gt;_&lt;suffix&gt;.jpg" in _tempPath, replacing any earlier file
        /// of that name, and returns the full path.
        /// </summary>
        private async Task<string> SaveBitmapToTempAsync(BitmapSource bitmap, Guid parentId, int slideId, string suffix)
        {
            // I/O bewusst auf einem Hintergrund-Thread.
            return await Task.Run(() =>
            {
                Directory.CreateDirectory(_tempPath);
                string fileName = $"{parentId:N}_{slideId}_{suffix}.jpg";
                string filePath = Path.Combine(_tempPath, fileName);
                string tempPath = filePath + ".tmp";

                // JPEG statt PNG: kein Alpha-Kanal nötig
                var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                encoder.Frames.Add(BitmapFrame.Create(bitmap));

                // Write then Rename statt direkt auf der Zieldatei schreiben: sonst kann
                // Prefetch-Dedup (File.Exists in CreatePresentationImageCoreAsync) eine halb
                // geschriebene Datei als fertig mißdeuten.
                using (var fs = File.Open(tempPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    encoder.Save(fs);
                }
                // File.Move does not overwrite an existing target, so that file is deleted first.
                if (File.Exists(filePath)) File.Delete(filePath);
                File.Move(tempPath, filePath);
                return filePath;
            });
        }

        public void Dispose()
        {
            _presentationLoadSemaphore.Dispose();
            _playbackSemaphore.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
