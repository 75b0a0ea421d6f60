/*
 * Opens, positions and tracks the application's windows, and drives what the presentation output
 * shows. The presentation window is created on first use from the service provider. It is shown
 * either windowed at the saved geometry or full screen on the display named in user settings, and
 * it is moved again when the settings service reports a display change. Each secondary window is
 * kept as one cached instance, replaced when the previous one can no longer be shown, and cleared
 * by its Closed handler. Background choices are sent through the messenger and mirrored into the
 * Program* properties, with a one-entry cache of the decoded background image. Dispose detaches
 * the display handler and closes every window still held.
 */
using System;
using MiteZo.Helpers;
using MiteZo.Model;
using MiteZo.View;
using MiteZo.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MiteZo.Services
{
    /// <summary>
    /// Besides opening windows, the class is a change-notifying source: the three flag properties
    /// raise PropertyChanged only when their value actually changes, and the four Program*
    /// properties are read-only and are refreshed together by SetProgramSurface.
    /// </summary>
    public class WindowService : BaseService<WindowService>, IWindowService, IDisposable, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no argument, CallerMemberName fills in the calling member's name; the setters below
        /// pass their names explicitly instead.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this,
            new PropertyChangedEventArgs(propertyName));
        }

        // Fields
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Supplies the display list, the named target screen and the stored window geometry and
        /// background choice that the methods below read and sometimes reset.
        /// </summary>
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Carries visibility, colour and image messages to whatever presentation views are
        /// listening; this service never reads them back.
        /// </summary>
        private readonly IMessenger _messenger;

        /// <summary>
        /// Null until the first show or full-screen call, and set back to null when the user closes
        /// the window, so the next call resolves a fresh instance.
        /// </summary>
        private PresentationWindow _presentationWindow;
        /// <summary>
        /// Each of these window fields holds at most one instance and is cleared by its own Closed
        /// handler, so a non-null field that is still loaded means that window is open.
        /// </summary>
        private AboutWindow _aboutWindow;
        private FeedbackWindow _feedbackWindow;
        private SettingsWindow _settingsWindow;
        private UpdateWindow _updateWindow;
        private LicenseWindow _licenseWindow;
        private LicenseLimitWindow _licenseLimitWindow;

        /// <summary>
        /// Set once by Dispose, before any window is closed, so PresentationWindow_Closed can tell
        /// teardown apart from a close by the user.
        /// </summary>
        private bool _isDisposing;

        // Properties
        private bool presentationWindowIsLive;

        /// <summary>
        /// True from the moment Show is called until the window is hidden or closed;
        /// ShowPresentationWindow and HidePresentationWindow use it to avoid a second Show or Hide.
        /// </summary>
        public bool PresentationWindowIsLive
        {
            get { return presentationWindowIsLive; }
            set
            {
                if (presentationWindowIsLive != value)
                {
                    presentationWindowIsLive = value;
                    OnPropertyChanged("PresentationWindowIsLive");
                }
            }
        }

        private bool presentationWindowIsFullScreen;

        /// <summary>
        /// Records which state a minimized presentation window should be restored to, and is also
        /// toggled while the window changes mode.
        /// </summary>
        public bool PresentationWindowIsFullScreen
        {
            get { return presentationWindowIsFullScreen; }
            set
            {
                if (presentationWindowIsFullScreen != value)
                {
                    presentationWindowIsFullScreen = value;
                    OnPropertyChanged("PresentationWindowIsFullScreen");
                }
            }
        }

        private bool windowsSaveSettingsEnabled;

        /// <summary>
        /// Kept false while the window is being created, moved or maximized, and turned on only
        /// after the windowed geometry has been applied in SetPresentationWindowNormal.
        /// </summary>
        public bool WindowsSaveSettingsEnabled
        {
            get { return windowsSaveSettingsEnabled; }
            set
            {
                if (windowsSaveSettingsEnabled != value)
                {
                    windowsSaveSettingsEnabled = value;
                    OnPropertyChanged("WindowsSaveSettingsEnabled");
                }
            }
        }

        /// <summary>
        /// Mirrors the presentation surface for bindings; these values change only through
        /// SetProgramSurface, so all four stay consistent with the last background applied.
        /// </summary>
        private Visibility _programSlideViewerVisibility = Visibility.Hidden;
        public Visibility ProgramSlideViewerVisibility => _programSlideViewerVisibility;

        private Visibility _programVideoPlayerVisibility = Visibility.Hidden;
        public Visibility ProgramVideoPlayerVisibility => _programVideoPlayerVisibility;

        private BitmapSource _programLiveImage;
        public BitmapSource ProgramLiveImage => _programLiveImage;

        private Brush _programBackgroundBrush;
        public Brush ProgramBackgroundBrush => _programBackgroundBrush;

        // Constructor
        public WindowService(IServiceProvider serviceProvider, ISettingsService settingsService, IMessenger messenger, ILogger<WindowService> logger) : base(logger)
        {
            // The settings service is dereferenced below without a null check, while the service
            // provider is checked and throws ArgumentNullException.
            _logger.LogInformation("Initializing WindowService...");

            _settingsService = settingsService;
            _messenger = messenger;

            if (serviceProvider == null)
                throw new ArgumentNullException(nameof(serviceProvider));

            _serviceProvider = serviceProvider;

            // Initialize window properties
            WindowsSaveSettingsEnabled = false;
            // Subscribed for the service's whole lifetime and removed first in Dispose.
            _settingsService.DisplaysChanged += OnDisplaysChanged;
        }

        /// <summary>
        /// Re-targets a live presentation when the display arrangement changes
        /// (a screen was unplugged or its resolution changed): move the existing
        /// window to the screen that is now chosen rather than wherever Windows
        /// happened to put it.
        /// </summary>
        private void OnDisplaysChanged(object sender, EventArgs e)
        {
            // Windowed presentations and clone mode are left where they are; only a live window in
            // multi-screen mode is sent through the full-screen path again.
            if (!ShouldMoveToSelectedScreen(_presentationWindow != null && PresentationWindowIsLive,
                _settingsService.ScreenMode))
                return;

            _logger.LogInformation("Screens changed while presenting: moving the presentation window to {Screen}.",
                _settingsService.USettings.PresentationDisplayDeviceName);

            // Reuses the full-screen routine, which looks the chosen screen up by name again, so
            // the window lands on the screen as it is after the change.
            SetPresentationWindowFullScreen();
        }

        /// <summary>
        /// Multi-screen presentation drives a chosen screen, so a change of that
        /// screen's resolution must re-target the live window. Clone mode has no
        /// chosen screen and so stays put.
        /// </summary>
        internal static bool ShouldMoveToSelectedScreen(bool presentationIsLive, DisplayType screenMode)
            => presentationIsLive && screenMode == DisplayType.Multi;

        /// <summary>
        /// Shows the window first, then applies the stored geometry; WindowState must be Normal
        /// before Left, Top, Width and Height take effect as a plain window rectangle.
        /// </summary>
        public void SetPresentationWindowNormal()
        {
            InitializePresentationWindow();
            ShowPresentationWindow();

            // Save current values before switching
            var savedLeft = _settingsService.USettings.PresentationWindowParameters.Left;
            var savedTop = _settingsService.USettings.PresentationWindowParameters.Top;
            var savedWidth = _settingsService.USettings.PresentationWindowParameters.Width;
            var savedHeight = _settingsService.USettings.PresentationWindowParameters.Height;

            WindowsSaveSettingsEnabled = false;
            PresentationWindowIsFullScreen = true;

            // Validate position is on a visible screen
            ValidatePresentationWindowPosition(savedLeft, savedTop, savedWidth, savedHeight);

            // Get validated values
            var left = _settingsService.USettings.PresentationWindowParameters.Left;
            var top = _settingsService.USettings.PresentationWindowParameters.Top;
            var width = _settingsService.USettings.PresentationWindowParameters.Width;
            var height = _settingsService.USettings.PresentationWindowParameters.Height;

            if (_presentationWindow != null)
            {
                _presentationWindow.WindowState = WindowState.Normal;
                _presentationWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                _presentationWindow.ResizeMode = ResizeMode.CanResize;

                _presentationWindow.Left = left;
                _presentationWindow.Top = top;
                _presentationWindow.Width = width;
                _presentationWindow.Height = height;

                // The full-screen flag is cleared and saving of geometry turned on only once the
                // window exists and holds its new position; if the window is null both stay as set
                // above.
                PresentationWindowIsFullScreen = false;
                WindowsSaveSettingsEnabled = true;
            }
        }

        /// <summary>
        /// Order matters: the window is styled and made fully transparent before it is shown, so
        /// showing it on its old screen and moving it are not visible, and Opacity returns to 1
        /// only at the end.
        /// </summary>
        public void SetPresentationWindowFullScreen()
        {
            InitializePresentationWindow();
            WindowsSaveSettingsEnabled = false;

            // Creation through the service provider is not expected to return null, but the rest
            // of the method needs a window, so it stops here.
            if (_presentationWindow == null)
                return;

            PresentationWindowIsFullScreen = true;

            // Configure fullscreen properties but keep opacity 0 until positioned
            _presentationWindow.WindowStyle = WindowStyle.None;
            _presentationWindow.ResizeMode = ResizeMode.NoResize;
            _presentationWindow.Opacity = 0;
            ShowPresentationWindow();

            _presentationWindow.WindowState = WindowState.Normal;

            var targetScreen = _settingsService.GetDisplayByName(_settingsService.USettings.PresentationDisplayDeviceName);

            // The device name comes from user settings and is resolved to a screen object by the
            // settings service.
            MoveAndMaximize(_presentationWindow, targetScreen);

            // If it still landed on the wrong display, move it once more and say so.
            var landedOn = WindowPlacement.CurrentScreenName(_presentationWindow);
            if (landedOn != null
                && !string.Equals(landedOn, targetScreen.DeviceName, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Presentation window opened on {Actual} instead of {Target}; moving it again.",
                    landedOn, targetScreen.DeviceName);

                MoveAndMaximize(_presentationWindow, targetScreen);
                landedOn = WindowPlacement.CurrentScreenName(_presentationWindow);
            }

            // Logged both after a first success and after the retry, so the log always states
            // where the window ended up.
            _logger.LogInformation("Presentation window full screen on {Actual} (selected: {Target} {Bounds}).",
                landedOn, targetScreen.DeviceName, targetScreen.Bounds);

            _presentationWindow.Opacity = 1;
        }

        /// <summary>
        /// Places the window on <paramref name="screen"/> and fills it.
        ///
        /// Setting WindowState to Maximized before the window has been moved
        /// makes WPF maximize it on whatever screen it currently occupies.
        ///
        /// So: restore first (a maximized window cannot be moved), move it across,
        /// let WPF settle onto that screen, and only then maximize.
        /// </summary>
        private static void MoveAndMaximize(Window window, System.Windows.Forms.Screen screen)
        {
            // WindowState is forced to Normal even when it already is, because a maximized window
            // ignores Left and Top.
            window.WindowState = WindowState.Normal;

            // The Left/Top fallback runs only when MoveToScreen reports failure, and uses the
            // top-left corner of the screen's bounds.
            if (!WindowPlacement.MoveToScreen(window, screen))
            {
                // Fall back to x/y alone.
                window.Left = screen.Bounds.X;
                window.Top = screen.Bounds.Y;
            }

            // Let the move land before the window decides which display it is on.
            Application.Current?.Dispatcher.Invoke(DispatcherPriority.Render, new System.Action(() => { }));

            window.WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// A second call before the window is shown again returns at the check below, because the
        /// live flag is already false.
        /// </summary>
        public void HidePresentationWindow()
        {
            // Nothing to hide when there is no window or it is not live.
            if (_presentationWindow == null || !PresentationWindowIsLive)
                return;

            // The flag is cleared straight away, so callers see the window as hidden even though
            // Hide itself runs later.
            PresentationWindowIsLive = false;

            // The window is captured in a local because the field may have been set to null by a
            // user close before the queued action runs.
            var window = _presentationWindow;

            // Hide on the dispatcher once the application is idle.
            Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new System.Action(() =>
            {
                try
                {
                    window.Hide();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Hiding the presentation window failed.");
                }
            }));
        }

        // Helper Methods
        private void InitializePresentationWindow()
        {
            if (_presentationWindow == null)
            {
                WindowsSaveSettingsEnabled = false;
                // The Closed handler is attached once, when the instance is created, and removed
                // only in Dispose.
                _presentationWindow = _serviceProvider.GetRequiredService<PresentationWindow>();
                _presentationWindow.Closed += PresentationWindow_Closed;
                PresentationWindowIsLive = false;

                // Set default window properties
                _presentationWindow.WindowStyle = WindowStyle.None;
                _presentationWindow.ResizeMode = ResizeMode.NoResize;
                PresentationWindowIsFullScreen = false;
            }
        }

        /// <summary>
        /// Re-sets the video view's media player so the presentation window
        /// picks up the player it holds at this moment.
        /// </summary>
        public void ReattachPresentationPlayer()
        {
            if (_presentationWindow is null)
                return;

            var videoView = _presentationWindow.VideoView;
            // A view with no media player attached is left unchanged.
            var player = videoView.MediaPlayer;

            // Setting the same instance is not always seen as a change, so detach
            // first.
            if (player is not null)
            {
                videoView.MediaPlayer = null;
                videoView.MediaPlayer = player;
            }
        }

        /// <summary>
        /// Show is called only when the window is not already live, so repeated calls do not show
        /// it again; a minimized window is restored to Maximized or Normal according to
        /// PresentationWindowIsFullScreen.
        /// </summary>
        public void ShowPresentationWindow()
        {
            if (_presentationWindow != null && !PresentationWindowIsLive)
            {
                _presentationWindow.Show();
                PresentationWindowIsLive = true;
            }

            if (_presentationWindow != null && _presentationWindow.WindowState == WindowState.Minimized)
            {
                if (PresentationWindowIsFullScreen)
                    _presentationWindow.WindowState = WindowState.Maximized;
                else
                    _presentationWindow.WindowState = WindowState.Normal;
            }
        }

        public event EventHandler PresentationWindowClosedByUser;

        /// <summary>
        /// During Dispose the handler has already been removed before Close, and the flag guard
        /// covers any close that still reaches here, so PresentationWindowClosedByUser is raised
        /// only for closes outside teardown.
        /// </summary>
        private void PresentationWindow_Closed(object sender, EventArgs e)
        {
            if (!_isDisposing)
            {
                // Clearing the field means the next show or full-screen call builds a new window,
                // because a closed WPF window cannot be shown again.
                _presentationWindow = null;
                PresentationWindowIsLive = false;
                PresentationWindowClosedByUser?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A window that is not loaded, whether never shown or already closed, is replaced by a new
        /// instance from the provider; the message text is written on every call, including when
        /// the window is already open.
        /// </summary>
        public void ShowAboutWindow(string message)
        {
            if (_aboutWindow == null || !_aboutWindow.IsLoaded)
            {
                _aboutWindow = _serviceProvider.GetRequiredService<AboutWindow>();
                _aboutWindow.Closed += OnAboutWindowClosed;
            }

            if (_aboutWindow != null)
            {
                _aboutWindow.AboutTextBox.Text = message;
                _aboutWindow.Show();
                _logger.LogInformation("IWindowService: showing About Window");
            }
        }

        /// <summary>
        /// This and the other Close methods act only on a loaded window; closing raises Closed,
        /// whose handler then clears the field.
        /// </summary>
        public void CloseAboutWindow()
        {
            if (_aboutWindow != null && _aboutWindow.IsLoaded)
            {
                _aboutWindow.Close();
                _logger.LogInformation("IWindowService: closing About Window");
            }
        }

        /// <summary>
        /// This and the next three Show methods follow the same steps as the About window: reuse a
        /// loaded instance, otherwise resolve a new one and hook its Closed handler.
        /// </summary>
        public void ShowFeedbackWindow()
        {
            if (_feedbackWindow == null || !_feedbackWindow.IsLoaded)
            {
                _feedbackWindow = _serviceProvider.GetRequiredService<FeedbackWindow>();
                _feedbackWindow.Closed += OnFeedbackWindowClosed;
            }
            _feedbackWindow?.Show();
            _logger.LogInformation("IWindowService: showing Feedback Window");
        }

        public void CloseFeedbackWindow()
        {
            if (_feedbackWindow != null && _feedbackWindow.IsLoaded)
            {
                _feedbackWindow.Close();
                _logger.LogInformation("IWindowService: closing Feedback Window");
            }
        }

        public void ShowSettingsWindow()
        {
            if (_settingsWindow == null || !_settingsWindow.IsLoaded)
            {
                _settingsWindow = _serviceProvider.GetRequiredService<SettingsWindow>();
                // The view model is resolved from the provider together with its window;
                // CloseAndDisposeWindow disposes it during Dispose when it implements IDisposable.
                _settingsWindow.DataContext = _serviceProvider.GetRequiredService<SettingsWindowVM>();
                _settingsWindow.Closed += OnSettingsWindowClosed;
            }
            _settingsWindow?.Show();
            _logger.LogInformation("IWindowService: showing Settings Window");
        }

        public void CloseSettingsWindow()
        {
            if (_settingsWindow != null && _settingsWindow.IsLoaded)
            {
                _settingsWindow.Close();
                _logger.LogInformation("IWindowService: closing Settings Window");
            }
        }

        public void ShowUpdateWindow()
        {
            if (_updateWindow == null || !_updateWindow.IsLoaded)
            {
                _updateWindow = _serviceProvider.GetRequiredService<UpdateWindow>();
                _updateWindow.DataContext = _serviceProvider.GetRequiredService<UpdateWindowVM>();
                _updateWindow.Closed += OnUpdateWindowClosed;
            }
            _updateWindow?.Show();
            _logger.LogInformation("IWindowService: showing Update Window");
        }
        public void CloseUpdateWindow()
        {
            if (_updateWindow != null && _updateWindow.IsLoaded)
            {
                _updateWindow.Close();
                _logger.LogInformation("IWindowService: closing Update Window");
            }
        }

        public void ShowLicenseWindow()
        {
            if (_licenseWindow == null || !_licenseWindow.IsLoaded)
            {
                _licenseWindow = _serviceProvider.GetRequiredService<LicenseWindow>();
                _licenseWindow.Closed += OnLicenseWindowClosed;
            }
            _licenseWindow?.Show();
            _logger.LogInformation("IWindowService: showing License Window");
        }
        public void CloseLicenseWindow()
        {
            if (_licenseWindow != null && _licenseWindow.IsLoaded)
            {
                _licenseWindow.Close();
                _logger.LogInformation("IWindowService: closing License Window");
            }
        }

        /// <summary>
        /// ShowDialog is modal, so this call returns and logs only after the dialog has closed, by
        /// which time its Closed handler has already cleared the field.
        /// </summary>
        public void ShowLicenseLimitWindow()
        {
            if (_licenseLimitWindow == null || !_licenseLimitWindow.IsLoaded)
            {
                _licenseLimitWindow = _serviceProvider.GetRequiredService<LicenseLimitWindow>();
                _licenseLimitWindow.Closed += OnLicenseLimitWindowClosed;
            }
            _licenseLimitWindow?.ShowDialog();
            _logger.LogInformation("IWindowService: showing License Limit Window");
        }
        public void CloseLicenseLimitWindow()
        {
            if (_licenseLimitWindow != null && _licenseLimitWindow.IsLoaded)
            {
                _licenseLimitWindow.Close();
                _logger.LogInformation("IWindowService: closing License Limit Window");
            }
        }


        /// <summary>
        /// A null brush makes the whole call do nothing, even for an image background; the messages
        /// go to the views and SetProgramSurface records the same state for bindings.
        /// </summary>
        public void SetPresentationBackground(string selectedBackgroundItem, Brush backgroundColor, BitmapSource backgroundImage)
        {
            if (backgroundColor == null)
                return;

            switch (selectedBackgroundItem)
            {
                // The slide viewer and media player are hidden so the plain colour fills the
                // surface.
                case "Solid Color":
                    _messenger.Send(new SetSlideViewerVisibilityMessage(false));
                    _messenger.Send(new SetMediaPlayerVisibilityMessage(false));
                    _messenger.Send(new SetBackgroundColourMessage(backgroundColor));
                    SetProgramSurface(Visibility.Hidden, null, backgroundColor);
                    break;

                case ImageBackgroundItem:
                    // An image that did not load keeps the live render.
                    if (backgroundImage is null)
                        break;

                    // The image is cached under the currently stored path, so a later restore of
                    // the same path skips decoding.
                    RememberBackgroundImage(_settingsService.USettings.BackgroundImagePath, backgroundImage);
                    _messenger.Send(new SetMediaPlayerVisibilityMessage(false));
                    _messenger.Send(new SetSlideViewerVisibilityMessage(true));
                    // A black background goes behind the image, and the caller's colour is not
                    // used in this case.
                    _messenger.Send(new SetBackgroundColourMessage(Brushes.Black));
                    _messenger.Send(new UpdateImageMessage(backgroundImage));
                    SetProgramSurface(Visibility.Visible, backgroundImage, null);
                    break;

                // Any other item, including an unknown string, is treated the same way as a solid
                // colour.
                default:
                    _messenger.Send(new SetSlideViewerVisibilityMessage(false));
                    _messenger.Send(new SetMediaPlayerVisibilityMessage(false));
                    _messenger.Send(new SetBackgroundColourMessage(backgroundColor));
                    SetProgramSurface(Visibility.Hidden, null, backgroundColor);
                    break;
            }
        }

        /// <summary>
        /// The video player is always marked hidden here; all four properties are notified even
        /// when only some of them changed.
        /// </summary>
        private void SetProgramSurface(Visibility slideViewer, BitmapSource image, Brush brush)
        {
            _programVideoPlayerVisibility = Visibility.Hidden;
            _programSlideViewerVisibility = slideViewer;
            _programLiveImage = image;
            _programBackgroundBrush = brush;
            OnPropertyChanged(nameof(ProgramVideoPlayerVisibility));
            OnPropertyChanged(nameof(ProgramSlideViewerVisibility));
            OnPropertyChanged(nameof(ProgramLiveImage));
            OnPropertyChanged(nameof(ProgramBackgroundBrush));
        }

        /// <summary>
        /// Rebuilds the background from saved settings; if the colour string does not convert to a
        /// Brush, the null result makes SetPresentationBackground return without changes.
        /// </summary>
        public void RestorePresentationBackground()
        {
            var settings = _settingsService.USettings;
            var backgroundColour = new BrushConverter().ConvertFromString(settings.BackgroundColour) as Brush;
            BitmapSource backgroundImage = null;

            // The cache lookup runs only for an image selection with a valid absolute path; on a
            // hit backgroundImage is filled from the cache and the block is skipped, on a miss the
            // image is decoded synchronously on the calling thread.
            if (settings.SelectedBackgroundItem == ImageBackgroundItem &&
                TryGetBackgroundUri(settings.BackgroundImagePath, out var uri) &&
                !TryGetCachedBackground(settings.BackgroundImagePath, out backgroundImage))
            {
                try
                {
                    backgroundImage = DecodeBackgroundImage(uri);
                    RememberBackgroundImage(settings.BackgroundImagePath, backgroundImage);
                }
                catch (Exception ex)
                {
                    // A failed decode leaves backgroundImage null, so the image case keeps the
                    // current render instead of clearing it.
                    _logger.LogWarning(ex, "Could not load the background image {Path}.", settings.BackgroundImagePath);
                }
            }

            SetPresentationBackground(settings.SelectedBackgroundItem, backgroundColour, backgroundImage);
        }

        /// <summary>
        /// Decodes the stored background image off the UI thread and caches it.
        /// </summary>
        public async System.Threading.Tasks.Task PreloadPresentationBackgroundAsync()
        {
            var path = _settingsService.USettings.BackgroundImagePath;
            if (!TryGetBackgroundUri(path, out var uri) || TryGetCachedBackground(path, out _))
                return;

            try
            {
                var decoded = await System.Threading.Tasks.Task.Run(() => DecodeBackgroundImage(uri));
                RememberBackgroundImage(path, decoded);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not preload the background image {Path}.", path);
            }
        }

        /// <summary>
        /// Loads the selected presentation background without blocking the
        /// UI thread, using the cached image when the path matches.
        /// </summary>
        public async System.Threading.Tasks.Task<BitmapSource> GetBackgroundImageAsync(string path)
        {
            if (!TryGetBackgroundUri(path, out var uri))
                return null;

            if (TryGetCachedBackground(path, out var cached))
                return cached;

            try
            {
                var decoded = await System.Threading.Tasks.Task.Run(() => DecodeBackgroundImage(uri));
                RememberBackgroundImage(path, decoded);
                return decoded;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not load the background image {Path}.", path);
                return null;
            }
        }

        /// <summary>
        /// Only absolute URIs pass: a full Windows path such as C:\pics\bg.png becomes a file URI,
        /// while a relative path such as pics\bg.png fails and is treated as no image.
        /// </summary>
        private static bool TryGetBackgroundUri(string path, out Uri uri)
        {
            uri = null;
            return !string.IsNullOrWhiteSpace(path) &&
                   Uri.TryCreate(path, UriKind.Absolute, out uri);
        }

        /// <summary>
        /// File URIs go to ImageFileDecoder by local path; any other scheme is read through WPF's
        /// decoder, taking the first frame only.
        /// </summary>
        private static BitmapSource DecodeBackgroundImage(Uri uri)
        {
            if (uri.IsFile)
                return ImageFileDecoder.Decode(uri.LocalPath);

            // OnLoad reads all pixels now, and Freeze makes the bitmap usable on threads other
            // than the one that decoded it, which matters when this runs inside Task.Run.
            var remote = BitmapDecoder.Create(uri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            remote.Freeze();
            return remote;
        }

        /// <summary>
        /// The cache holds one entry: remembering a new path replaces the previous image; blank
        /// paths and null images are ignored.
        /// </summary>
        private void RememberBackgroundImage(string path, BitmapSource image)
        {
            if (string.IsNullOrWhiteSpace(path) || image is null)
                return;

            // Path and image are written under one lock so that a reader never pairs one path with
            // another path's image.
            lock (_backgroundCacheLock)
            {
                _cachedBackgroundPath = path;
                _cachedBackgroundImage = image;
            }
        }

        private bool TryGetCachedBackground(string path, out BitmapSource image)
        {
            lock (_backgroundCacheLock)
            {
                // Paths are compared case-insensitively, so C:\Pics\bg.png and c:\pics\BG.png
                // share an entry.
                if (_cachedBackgroundImage is not null &&
                    string.Equals(_cachedBackgroundPath, path, StringComparison.OrdinalIgnoreCase))
                {
                    image = _cachedBackgroundImage;
                    return true;
                }
            }

            image = null;
            return false;
        }

        /// <summary>
        /// Stored geometry is accepted if any screen shows at least 100 by 100 of the window.
        /// Example: a single 1920x1080 screen at 0,0 and a window at left 1900, top 0, 800 by 600
        /// give an overlap only 20 wide, so the screen geometry is reinitialized.
        /// </summary>
        private void ValidatePresentationWindowPosition(double left, double top, double width, double height)
        {
            // Check if saved position intersects with any available screen
            bool isVisible = false;
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                var screenRect = new Rect(
                    screen.Bounds.Left,
                    screen.Bounds.Top,
                    screen.Bounds.Width,
                    screen.Bounds.Height);

                var windowRect = new Rect(left, top, width, height);

                if (screenRect.IntersectsWith(windowRect))
                {
                    // Check if at least 100 pixels are visible
                    var intersection = Rect.Intersect(screenRect, windowRect);
                    // Both sides must reach 100, so a tall but 50-wide sliver at a screen edge
                    // still counts as off-screen.
                    if (intersection.Width >= 100 && intersection.Height >= 100)
                    {
                        isVisible = true;
                        break;
                    }
                }
            }

            if (!isVisible)
            {
                // Called only when no screen passes; the caller reads the parameters again
                // afterwards.
                _settingsService.InitializePresentationScreen();
            }
        }

        // Background image cache
        private string _cachedBackgroundPath;

        /// <summary>
        /// Shared by the UI-thread callers and the preload and load methods, and always read or
        /// written under _backgroundCacheLock.
        /// </summary>
        private BitmapSource _cachedBackgroundImage;

        /// <summary>
        /// Must match the item string stored in settings for an image background; every other value
        /// takes the colour path.
        /// </summary>
        private const string ImageBackgroundItem = "Image File";

        private readonly object _backgroundCacheLock = new();

        // Event Handlers for Window Closed
        private void OnAboutWindowClosed(object sender, EventArgs e)
        {
            if (_aboutWindow != null)
            {
                _aboutWindow.Closed -= OnAboutWindowClosed;
            }
            _aboutWindow = null;
        }
        private void OnFeedbackWindowClosed(object sender, EventArgs e)
        {
            if (_feedbackWindow != null)
            {
                _feedbackWindow.Closed -= OnFeedbackWindowClosed;
            }
            _feedbackWindow = null;
        }
        private void OnSettingsWindowClosed(object sender, EventArgs e)
        {
            if (_settingsWindow != null)
            {
                _settingsWindow.Closed -= OnSettingsWindowClosed;
            }
            _settingsWindow = null;
        }
        private void OnUpdateWindowClosed(object sender, EventArgs e)
        {
            if (_updateWindow != null)
            {
                _updateWindow.Closed -= OnUpdateWindowClosed;
            }
            _updateWindow = null;
        }
        private void OnLicenseWindowClosed(object sender, EventArgs e)
        {
            if (_licenseWindow != null)
            {
                _licenseWindow.Closed -= OnLicenseWindowClosed;
            }
            _licenseWindow = null;
        }

        private void OnLicenseLimitWindowClosed(object sender, EventArgs e)
        {
            if (_licenseLimitWindow != null)
            {
                _licenseLimitWindow.Closed -= OnLicenseLimitWindowClosed;
            }
            _licenseLimitWindow = null;
        }



        // IDisposable
        public void Dispose()
        {
            // Repeated calls return at the flag check, so windows are closed at most once.
            GC.SuppressFinalize(this);

            if (_isDisposing) return;
            _isDisposing = true;

            // Unhooked first so that a display change during teardown cannot reach
            // SetPresentationWindowFullScreen and create a new presentation window.
            _settingsService.DisplaysChanged -= OnDisplaysChanged;

            // Dispose Presentation Window
            if (_presentationWindow != null)
            {
                // The handler is removed before Close so this close is not reported through
                // PresentationWindowClosedByUser.
                _presentationWindow.Closed -= PresentationWindow_Closed;
                if (_presentationWindow.IsLoaded)
                    _presentationWindow.Close();

                _presentationWindow = null;
                _logger?.LogInformation("WindowService: Disposed PresentationWindow");
            }

            // Dispose all child windows
            CloseAndDisposeWindow(ref _aboutWindow, "AboutWindow");
            CloseAndDisposeWindow(ref _feedbackWindow, "FeedbackWindow");
            CloseAndDisposeWindow(ref _settingsWindow, "SettingsWindow");
            CloseAndDisposeWindow(ref _updateWindow, "UpdateWindow");
            CloseAndDisposeWindow(ref _licenseWindow, "LicenseWindow");
            CloseAndDisposeWindow(ref _licenseLimitWindow, "LicenseLimitWindow");
        }

        /// <summary>
        /// Takes the field by ref so it can set it to null after closing, including windows that
        /// were never loaded and therefore are not closed.
        /// </summary>
        private void CloseAndDisposeWindow<T>(ref T window, string name) where T : Window
        {
            if (window != null)
            {
                // Close raises Closed, whose handler clears the field behind the ref, so the
                // window is held in a local.
                T closing = window;
                if (closing.IsLoaded)
                    closing.Close();

                // Dispose the DataContext (ViewModel) if it implements IDisposable
                if (closing.DataContext is IDisposable viewModelDisposable)
                {
                    // Only view models implementing IDisposable are disposed; setting DataContext
                    // to null afterwards drops the window's reference in either case.
                    _logger?.LogInformation($"Disposing ViewModel for {name}");
                    viewModelDisposable.Dispose();
                }

                // Break the window -> ViewModel reference
                closing.DataContext = null;

                // Usually already null for a loaded window, because its Closed handler cleared the
                // same field through Close above.
                window = null;
                _logger?.LogInformation($"WindowService: Disposed {name}");
            }
            else
            {
                _logger?.LogInformation($"WindowService: {name} was already null (closed earlier or by WPF)");
            }
        }
    }
}
