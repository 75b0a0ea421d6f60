using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using MiteZo.Helpers;
using MiteZo.Model;
using MiteZo.Services;
using MiteZo.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using LibVLCSharp.WPF;
using Serilog;

namespace MiteZo.View
{
    /// <summary>
    /// Interaction logic for PresentationWindow.xaml.
    /// Fire messages to MainViewModel and PresentationViewModel.
    /// </summary>
    public partial class PresentationWindow : Window
    {
        private readonly ISettingsService _settingsService;
        private readonly IWindowService _windowService;
        private readonly IWindowBoundsSaveService _windowBoundsSaveService;
        private readonly IMessenger _messenger;

        // One per backend. PresentationOverlay is a single element that WPF parents
        // to one host, so the image host and the video host each keep their own.
        private PresentationOverlay? _imageOverlay;
        private PresentationOverlay? _videoOverlay;

        // Auto-hide timer — hides overlay N seconds after last mouse activity
        private readonly System.Windows.Threading.DispatcherTimer _overlayHideTimer;
        private static readonly TimeSpan OverlayHideDelay = TimeSpan.FromSeconds(1);

        // Pan state
        private bool _isDragging;
        private Point _lastMousePosition;

        // True mouse-activity gate. WPF keeps raising PreviewMouseMove when the
        // mouse is merely held still, so edge zoom and the overlay can appear from
        // a motionless press. We only treat a move as activity when the absolute
        // cursor position actually changed.
        private NativeMethods.POINT _lastCursorScreenPos;

        // Slider State
        private Point _startPointSlider;
        private double _clickedSliderValue = 0.0;
        private bool _sliderDragSet = false;
        private bool _isDraggingSlider;
        private Slider? _videoPositionSlider;
        /// <summary>
        /// In device-independent units, compared against horizontal distance only.
        /// </summary>
        private const double SliderDragThreshold = 3;

        // VLC renders in a separate top-level window over the video host.
        // Its ForegroundWindow is kept from taking activation when shown.
        private Window? _videoOverlayWindow;

        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_SYSKEYDOWN = 0x0104;

        [DllImport("user32.dll")]
        private static extern bool IsChild(nint hWndParent, nint hWnd);

        public MainWindowVM MainVM { get; }
        public PresentationWindowVM PresentationVM { get; }

        /// <summary>
        /// Zero until SourceInitialized. The message filters ignore everything while it is zero.
        /// </summary>
        private nint _thisWindowHwnd = nint.Zero;

        public PresentationWindow(MainWindowVM mainWindowVM, PresentationWindowVM presentationVM, ISettingsService settingsService, IWindowService windowService, IWindowBoundsSaveService windowBoundsSaveService, IMessenger messenger)
        {
            MainVM = mainWindowVM;
            PresentationVM = presentationVM;
            _settingsService = settingsService;
            _windowService = windowService;
            _windowBoundsSaveService = windowBoundsSaveService;
            _messenger = messenger;

            // Bindings reach MainVM and PresentationVM through this window's own properties.
            DataContext = this;

            // Hook source initialized to get this window hwnd
            SourceInitialized += Window_SourceInitialized;

            ScreenSaverGuard.Attach(this, () => IsVisible);

            BlackVideoHostBackground.Attach(this);

            _overlayHideTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = OverlayHideDelay
            };
            _overlayHideTimer.Tick += OverlayHideTimer_Tick;

            // Named elements such as ImageOverlayControl and VideoView are null until
            // InitializeComponent runs.
            InitializeComponent();
            _imageOverlay = ImageOverlayControl;
            _imageOverlay.Loaded += ImageOverlay_Loaded;

            _videoOverlay = new PresentationOverlay();
            _videoOverlay.Loaded += VideoOverlay_Loaded;
            // The video overlay becomes VideoView's content and so sits above the VLC picture.
            VideoView.Content = _videoOverlay;
            VideoView.Loaded += (s, e) =>
            {
                KeepVideoOverlayWindowInactive();
            };

            // Invoke runs the focus on the window's dispatcher and blocks the sender until it is
            // done. Focus is only taken when the window is already active, so it does not pull
            // activation from another window.
            _messenger.Register<SetSlideViewerVisibilityMessage>(this, (r, m) =>
            {
                if (m.Visibility)
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (IsActive)
                        {
                            Focus();
                        }
                    });
                }
            });
       
        }

        private void ImageOverlay_Loaded(object sender, RoutedEventArgs e)
        {
            if (_imageOverlay == null) return;
            _imageOverlay.Loaded -= ImageOverlay_Loaded;
            WireSliderHandlers(_imageOverlay);
            _imageOverlay.SliderPreviewMouseMoved += Overlay_SliderPreviewMouseMove;

            // Every click released on the control bar sends the keyboard back to
            // this window.
            _imageOverlay.AddHandler(PreviewMouseLeftButtonUpEvent,
                new MouseButtonEventHandler(Overlay_ClickReleased), true);
        }

        private void Overlay_ClickReleased(object sender, MouseButtonEventArgs e)
        {
            ReturnKeyboardToWindow();
        }

        /// <summary>
        /// Takes keyboard focus back after the click lands.
        ///
        /// A button or slider clicked inside the overlay takes the keyboard, and the
        /// presentation keys stop reaching <see cref="Window_KeyDown"/>.
        ///
        /// The focus request is posted at input priority, so it runs after the
        /// click has finished.
        /// </summary>
        private void ReturnKeyboardToWindow()
        {
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (!IsVisible) return;

                    // Bring the window back up if it is not the active one.
                    if (!IsActive)
                    {
                        Activate();
                    }

                    Focus();
                    Keyboard.Focus(this);
                    Log.Debug("Presentation control bar clicked: window active {Active}, keyboard on {Focused}",
                        IsActive, Keyboard.FocusedElement?.GetType().Name ?? "nothing");
                }),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        private void VideoOverlay_Loaded(object sender, RoutedEventArgs e)
        {
            if (_videoOverlay == null) return;
            _videoOverlay.Loaded -= VideoOverlay_Loaded;
            KeepVideoOverlayWindowInactive();
            WireSliderHandlers(_videoOverlay);
            _videoOverlay.SliderPreviewMouseMoved += Overlay_SliderPreviewMouseMove;
            _videoOverlay.PreviewMouseMove += VideoOverlay_PreviewMouseMove;
            _videoOverlay.PreviewMouseDown += VideoOverlay_PreviewMouseDown;
            _videoOverlay.AddHandler(PreviewMouseLeftButtonUpEvent,
                new MouseButtonEventHandler(Overlay_ClickReleased), true);
        }

        private void KeepVideoOverlayWindowInactive()
        {
            try
            {
                // The property is found by name, including non-public members. If it is absent,
                // GetProperty returns null and nothing is configured. Any exception is logged so
                // the Loaded handler does not fail. Both VideoView.Loaded and VideoOverlay_Loaded
                // call this, and repeating the call changes nothing.
                if (typeof(VideoView).GetProperty("ForegroundWindow",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                    ?.GetValue(VideoView) is Window foregroundWindow)
                {
                    // Showing the VLC foreground window would otherwise take activation from this
                    // window, and Window_KeyDown would stop receiving keys.
                    foregroundWindow.ShowActivated = false;
                    _videoOverlayWindow = foregroundWindow;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "PresentationWindow: could not configure the video overlay window.");
            }
        }

        /// <summary>
        /// Mouse movement over the video overlay counts as activity.
        /// </summary>
        private void VideoOverlay_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!HasCursorMoved())
            {
                return;
            }

            OnMouseActivity();
        }

        /// <summary>
        /// True when the cursor moved since the last mousemove, or when it cannot be
        /// read at all — in which case treating the event as activity preserves the
        /// old behavior rather than going dead.
        /// </summary>
        private bool HasCursorMoved()
        {
            if (!NativeMethods.GetCursorPos(out var current))
            {
                return true;
            }

            bool moved = current.X != _lastCursorScreenPos.X || current.Y != _lastCursorScreenPos.Y;
            // Updates the stored position on every call. The first call compares against (0,0), so
            // the first move counts unless the cursor starts exactly at screen origin.
            _lastCursorScreenPos = current;
            return moved;
        }

        /// <summary>
        /// A click anywhere over the video — control bar or not — wakes the overlay.
        /// </summary>
        private void VideoOverlay_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            OnMouseActivity();
        }

        /// <summary>
        /// Hooks the position slider's press and release, including events that are
        /// already handled.
        /// </summary>
        private void WireSliderHandlers(PresentationOverlay overlay)
        {
            // Without a slider of this name the overlay gets no slider handlers. Both overlays
            // write the same _videoPositionSlider field, so the handlers read the slider from
            // whichever overlay loaded last.
            if (overlay.FindName("VideoPositionSliderControl") is not Slider slider) return;

            _videoPositionSlider = slider;
            slider.AddHandler(
                PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(VideoPositionSlider_ForceClick),
                true);
            slider.AddHandler(
                PreviewMouseLeftButtonUpEvent,
                new MouseButtonEventHandler(VideoPositionSlider_ForceRelease),
                true);
        }

        /// <summary>
        /// Commits any pending bounds change before the window goes away, and
        /// releases what would otherwise stay referenced after close: the hide
        /// timer's Tick handler and the shown image source.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Flushed first so a queued save is written before the window is gone.
            SavePendingWindowBounds();

            _overlayHideTimer.Stop();
            _overlayHideTimer.Tick -= OverlayHideTimer_Tick;

            if (ImageView != null)
                ImageView.Source = null;

            if (_imageOverlay != null)
            {
                _imageOverlay.SliderPreviewMouseMoved -= Overlay_SliderPreviewMouseMove;
                _imageOverlay.ControlBoxVisibility = Visibility.Collapsed;

                _imageOverlay = null;
            }

            if (_videoOverlay != null)
            {
                _videoOverlay.PreviewMouseMove -= VideoOverlay_PreviewMouseMove;
                _videoOverlay.PreviewMouseDown -= VideoOverlay_PreviewMouseDown;
                _videoOverlay.SliderPreviewMouseMoved -= Overlay_SliderPreviewMouseMove;
                _videoOverlay.ControlBoxVisibility = Visibility.Collapsed;
                // Detaches the overlay from the VideoView that hosts it.
                VideoView.Content = null;
                _videoOverlay = null;
            }

            // ThreadFilterMessage is a thread-wide static event. Without removing these handlers
            // the closed window would stay referenced and keep filtering messages.
            ComponentDispatcher.ThreadFilterMessage -= OnThreadFilterMessage;
            ComponentDispatcher.ThreadFilterMessage -= OnChildHwndKeyDown;

            // Stops the visibility message from calling Focus on a closed window.
            _messenger.UnregisterAll(this);
            PresentationVM.ImageSource = null;
            PresentationVM.SendImageToViewer(null);
        }

        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            // Get this window hwnd
            _thisWindowHwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;

            // Install the message filter to intercept mouse messages directed to VLC child hwnd
            ComponentDispatcher.ThreadFilterMessage += OnThreadFilterMessage;

            // The window's own keyboard handlers only see keys while the window itself has
            // focus. Intercept the same keys on their way to this window's children.
            ComponentDispatcher.ThreadFilterMessage += OnChildHwndKeyDown;
        }

        private void OnThreadFilterMessage(ref System.Windows.Interop.MSG msg, ref bool handled)
        {
            // This filter sees every message on the thread, so the cheap checks run before the
            // IsChild call.
            if (msg.message != WM_MOUSEMOVE && msg.message != WM_LBUTTONDOWN) return;
            // The handle is zero until SourceInitialized, so nothing is forwarded before then.
            if (_thisWindowHwnd == nint.Zero) return;

            // Accept messages whose target hwnd is a child of this window hwnd
            // (VLC creates child windows for rendering, too)
            if (msg.hwnd == _thisWindowHwnd) return;  // already handled by WPF events

            // Filter to only VLC rendering child hwnds
            if (!IsChild(_thisWindowHwnd, msg.hwnd)) return;

            // Treat as mouse activity for zoom handling
            OnMouseActivity();
        }

        /// <summary>
        /// Delegates WM_KEYDOWN / WM_SYSKEYDOWN messages that land on a descendant HWND
        /// to the same handler used for window-level key input.
        /// </summary>
        /// <remarks>
        /// The window's <c>KeyDown</c> handler does not see keys arriving while the
        /// keyboard is over a child control, above all the video overlay.
        /// This hook inspects raw key messages before dispatch and forwards keys
        /// targeted at window-owned descendants, mirroring the mouse/zoom flow.
        /// </remarks>
        private void OnChildHwndKeyDown(ref System.Windows.Interop.MSG msg, ref bool handled)
        {
            if (msg.message != WM_KEYDOWN && msg.message != WM_SYSKEYDOWN) return;
            if (_thisWindowHwnd == nint.Zero) return;
            if (msg.hwnd == _thisWindowHwnd) return;  // WPF KeyDown event already handles this.

            if (!IsChild(_thisWindowHwnd, msg.hwnd) && !IsVideoOverlayWindow(msg.hwnd))
                return;

            // wParam carries the virtual-key code. Keys with no WPF mapping return here with
            // handled left false, so they pass through to their target.
            Key key = KeyInterop.KeyFromVirtualKey((int)msg.wParam);
            if (key == Key.None) return;

            // Measured against ImageView, as in Window_KeyDown, so cursor-based zoom behaves the
            // same whichever hwnd the key arrived on.
            Point cursorPosition = ImageView is not null
                ? Mouse.GetPosition(ImageView)
                : default;
            Size rootRenderSize = ImageView?.RenderSize ?? Size.Empty;

            PresentationVM.HandleKeyboardCommand(key, cursorPosition, rootRenderSize);

            // Consume the Key so the native VLC/VideoView UI does not also act on it.
            handled = true;
        }

        /// <summary>
        /// The video overlay lives in a separate top-level HWND, and its IsChild check
        /// rejects it because the two windows do not share a parent. Its keys have to be
        /// caught here, or they are delivered straight to it and never to this window.
        /// </summary>
        private bool IsVideoOverlayWindow(nint hwnd)
        {
            if (_videoOverlayWindow == null) return false;
            // The handle stays zero until the overlay window has been shown. Until then no message
            // is matched to it.
            nint overlayHwnd = new System.Windows.Interop.WindowInteropHelper(_videoOverlayWindow).Handle;
            return overlayHwnd != nint.Zero && (hwnd == overlayHwnd || IsChild(overlayHwnd, hwnd));
        }

        private async void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                await QueueWindowBoundsSave();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "PresentationWindow: could not save the window size.");
            }
        }

        private async void Window_LocationChanged(object? sender, EventArgs e)
        {
            try
            {
                await QueueWindowBoundsSave();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "PresentationWindow: could not save the window position.");
            }
        }

        /// <summary>
        /// Maximize and fullscreen are runtime state — only position and size
        /// are remembered.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
        }

        private async Task QueueWindowBoundsSave()
        {
            // Give quick manual resizes/moves a chance to settle, then hand the
            // bounds to WindowBoundsSaveService, which decides when to write them.
            await Task.Delay(200);
            // The state is checked after the delay, so the state 200 ms after the event decides.
            // Each move or resize event queues its own delayed check. Ten LocationChanged events
            // give ten checks, and the save service decides which to write.
            if (!_windowService.PresentationWindowIsFullScreen && _windowService.WindowsSaveSettingsEnabled && WindowState == WindowState.Normal)
            {
                // Left, Top, Width and Height are in device-independent units, not physical
                // pixels.
                _windowBoundsSaveService.QueueSave(new Rect(Left, Top, Width, Height));
            }
        }

        private void SavePendingWindowBounds()
        {
            _windowBoundsSaveService.FlushNow();
        }

        private void Window_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!HasCursorMoved())
            {
                return;
            }

            OnMouseActivity();
        }

        /// <summary>
        /// A mouse-down anywhere in the window (image, control bar, nothing) must count as
        /// activity, otherwise the overlay can fade out while the user is reading it.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            OnMouseActivity();
        }

        private void Window_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Ignore Leave events raised while the cursor is still over this window;
            // WPF cannot tell us reliably whether the cursor is still over our HWND,
            // so we ask the OS.
            if (IsCursorPhysicallyInsideWindow())
            {
                return;
            }

            HideOverlay();
        }

        /// <summary>
        /// True if the mouse cursor is physically inside this window's HWND, measured by
        /// Windows itself.
        /// </summary>
        private bool IsCursorPhysicallyInsideWindow()
        {
            if (!NativeMethods.GetCursorPos(out var cursor))
            {
                // If the cursor cannot be read, it counts as outside, so the overlay hides.
                return false;
            }

            nint hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (hwnd == nint.Zero)
            {
                return false;
            }

            if (!NativeMethods.GetWindowRect(hwnd, out var rect))
            {
                return false;
            }

            // Right and Bottom are exclusive. With Left 0 and Right 1920, X = 1920 counts as
            // outside.
            return cursor.X >= rect.Left && cursor.X < rect.Right
                && cursor.Y >= rect.Top && cursor.Y < rect.Bottom;
        }

        private void Window_MouseDoubleClick(object? sender, MouseButtonEventArgs e)
        {
            // Double-click changes the presentation size only outside multi-display mode.
            if (!MainVM.Program.MultiDisplayMode)
                PresentationVM.PresentationSizePressedCommand.Execute(null);
        }

        private void Image_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is UIElement element)
            {
                Point pos = e.GetPosition(element);
                // Delta is passed unscaled; one standard wheel notch is 120.
                PresentationVM.ZoomWithMouseWheel(pos, element.RenderSize, e.Delta);
                e.Handled = true;
            }
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Both the left and the right button start a pan.
            if (e.ChangedButton is MouseButton.Left or MouseButton.Right)
            {
                if (sender is UIElement element)
                {
                    _isDragging = true;
                    _lastMousePosition = e.GetPosition(element);
                    // Capture keeps move and up events coming to the image while the cursor is
                    // outside it, until release.
                    element.CaptureMouse();
                    e.Handled = true;
                }
            }
        }

        private void Image_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isDragging)
            {
                if (sender is UIElement element)
                {
                    Point current = e.GetPosition(element);
                    // The offset is measured from the previous move, not from the press. Moves
                    // from X 100 to 104 to 110 pan by 4 and then by 6.
                    Vector offset = current - _lastMousePosition;
                    PresentationVM.PanWithMouseDrag(offset);
                    _lastMousePosition = current;
                    e.Handled = true;
                }
            }
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragging)
            {
                if (sender is UIElement element)
                {
                    _isDragging = false;
                    element.ReleaseMouseCapture();
                    e.Handled = true;
                }
            }
        }

        // Another window taking the capture mid-pan ends the pan, as a release does.
        private void Image_LostMouseCapture(object sender, MouseEventArgs e)
        {
            _isDragging = false;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            Point cursorPosition = ImageView is not null
                ? Mouse.GetPosition(ImageView)
                : default;
            Size rootRenderSize = ImageView?.RenderSize ?? Size.Empty;

            PresentationVM.HandleKeyboardCommand(e.Key, cursorPosition, rootRenderSize);
            // Every key is marked handled, so none route further from the window.
            e.Handled = true;
        }

        private void OnMouseActivity()
        {
            PresentationVM.HandleMouseMoveCommand.Execute(null);
            ShowOverlay();
            
            // Reset 1s auto-hide timer
            _overlayHideTimer.Stop();
            _overlayHideTimer.Start();
        }

        private void OverlayHideTimer_Tick(object? sender, EventArgs e)
        {
            // Stopped so the tick fires once; the next activity starts it again.
            _overlayHideTimer.Stop();
            HideOverlay();
        }

        private void ShowOverlay()
        {
            // In multi-display mode the control bar is never shown, though HideOverlay still
            // collapses it.
            if (!MainVM.Program.MultiDisplayMode)
            {
                if (_imageOverlay != null) _imageOverlay.ControlBoxVisibility = Visibility.Visible;
                if (_videoOverlay != null) _videoOverlay.ControlBoxVisibility = Visibility.Visible;
            }
        }

        private void HideOverlay()
        {
            // Also runs from the hide timer, not only when the mouse leaves, so the view model
            // gets this call after each idle second.
            PresentationVM.HandleMouseLeave();
            if (_imageOverlay != null) _imageOverlay.ControlBoxVisibility = Visibility.Collapsed;
            if (_videoOverlay != null) _videoOverlay.ControlBoxVisibility = Visibility.Collapsed;

            // Re-assert keyboard focus to the main window. The overlay can recycle or
            // move focus to a button when it fades; this keeps key presses routing here.
            if (IsActive && !IsKeyboardFocusWithin)
            {
                Focus();
            }
        }


        private void VideoPositionSlider_ForceClick(object sender, MouseButtonEventArgs e)
        {
            if (_videoPositionSlider == null) return;

            _startPointSlider = e.GetPosition(_videoPositionSlider);
            _isDraggingSlider = false;
            _sliderDragSet = false;
            // The slider value at press time, used at release when no drag happened.
            _clickedSliderValue = _videoPositionSlider.Value;

            // The slider counts as being moved from the moment of the press, before any drag is
            // detected.
            MainVM.Program.UserIsMovingPositionSlider(true);
        }

        private void VideoPositionSlider_ForceRelease(object sender, MouseButtonEventArgs e)
        {
            if (_videoPositionSlider == null) return;

            // A press that never moved more than the threshold uses the value captured at press. A
            // press at X = 100 released at X = 102 is a click, not a drag.
            double valueToUse = _isDraggingSlider ? _videoPositionSlider.Value : _clickedSliderValue;
            MainVM.Program.PositionSliderClickReleased(valueToUse);

            _isDraggingSlider = false;
            _sliderDragSet = false;
        }

        private void Overlay_SliderPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_videoPositionSlider == null) return;

            if (e.LeftButton != MouseButtonState.Pressed) return;

            double currentX = e.GetPosition(_videoPositionSlider).X;
            // Only horizontal movement counts. The threshold is 3 device-independent units from
            // the press point.
            if (Math.Abs(currentX - _startPointSlider.X) > SliderDragThreshold)
            {
                _isDraggingSlider = true;

                // Sends the drag notification once per drag, no matter how many moves follow.
                if (!_sliderDragSet)
                {
                    MainVM.Program.UserIsMovingPositionSlider(true);
                    _sliderDragSet = true;
                }
            }
        }
    }
}
