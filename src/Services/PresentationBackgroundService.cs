/*
 * Reads the saved background settings and turns them into a payload for the presentation. The
 * payload holds the selected item name, a brush parsed from the colour text, and an image decoded
 * at the requested width. Each part fails on its own. A bad colour leaves the brush null, and an
 * image path that is not absolute or cannot be decoded leaves the image null. A payload is always
 * returned.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;

namespace MiteZo.Services
{
    public sealed class PresentationBackgroundService : IPresentationBackgroundService
    {
        private readonly ISettingsService _settingsService;
        private readonly ISlideCreatorService _slideCreatorService;
        private readonly ILogger<PresentationBackgroundService> _logger;

        public PresentationBackgroundService(
            ISettingsService settingsService,
            ISlideCreatorService slideCreatorService,
            ILogger<PresentationBackgroundService> logger)
        {
            _settingsService = settingsService;
            _slideCreatorService = slideCreatorService;
            _logger = logger;
        }

        public async Task<PresentationBackgroundPayload> ResolveFromSettingsAsync(
            int imageWidth,
            CancellationToken cancellationToken)
        {
            // Null settings become empty text, so the checks and log messages below always have a
            // string.
            var selectedItem = _settingsService.USettings.SelectedBackgroundItem ?? string.Empty;
            var colourText = _settingsService.USettings.BackgroundColour ?? string.Empty;
            var imagePath = _settingsService.USettings.BackgroundImagePath ?? string.Empty;

            System.Windows.Media.Brush? backgroundBrush = null;
            BitmapSource? backgroundImage = null;

            try
            {
                // Any exception from parsing is logged and the brush stays null. A result that is
                // not a Brush also leaves it null.
                backgroundBrush = new BrushConverter().ConvertFromString(colourText) as System.Windows.Media.Brush;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Invalid background colour value: {Value}", colourText);
            }

            // Only absolute paths or URIs are tried. "C:\img\bg.png" qualifies as a file URI,
            // while "img\bg.png" is skipped without a log entry.
            if (!string.IsNullOrWhiteSpace(imagePath) &&
                Uri.TryCreate(imagePath, UriKind.Absolute, out var imageUri))
            {
                var imageResult = await _slideCreatorService.ConvertImageToBitmap(
                    imageUri,
                    imageWidth,
                    cancellationToken);

                // A cancelled decode is not logged as a failure. In both cases the image stays
                // null and the colour is still returned.
                if (imageResult.Success && imageResult.Data is not null)
                    backgroundImage = imageResult.Data;
                else if (!imageResult.IsCancelled)
                    _logger.LogWarning("Background image decode failed for {Path}.", imagePath);
            }

            return new PresentationBackgroundPayload(selectedItem, backgroundBrush, backgroundImage);
        }
    }
}
