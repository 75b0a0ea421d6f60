// Stand-in for LibVLCSharp.WPF (the package is not served), written from what MiteZo calls:
// a control that hosts a native child window for the MediaPlayer to draw its video into, and
// shows its Content above the video in a borderless, transparent window that follows the control.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Brushes = System.Windows.Media.Brushes;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : HwndHost
{
    public static readonly DependencyProperty MediaPlayerProperty = DependencyProperty.Register(
        nameof(MediaPlayer), typeof(MediaPlayer), typeof(VideoView),
        new PropertyMetadata(null, (d, e) => ((VideoView)d).OnMediaPlayerChanged((MediaPlayer?)e.OldValue, (MediaPlayer?)e.NewValue)));

    private IntPtr _videoHwnd;
    private object? _content;
    private Window? _owner;

    public VideoView()
    {
        Loaded += (_, _) => AttachForeground();
        Unloaded += (_, _) => DetachForeground();
        IsVisibleChanged += (_, _) => UpdateForeground();
        LayoutUpdated += (_, _) => UpdateForeground();
    }

    public MediaPlayer? MediaPlayer
    {
        get => (MediaPlayer?)GetValue(MediaPlayerProperty);
        set => SetValue(MediaPlayerProperty, value);
    }

    /// <summary>Shown above the video, in <see cref="ForegroundWindow"/>.</summary>
    public object? Content
    {
        get => _content;
        set
        {
            _content = value;
            if (ForegroundWindow != null)
            {
                ForegroundWindow.Content = value;
            }
        }
    }

    /// <summary>The transparent window that carries Content over the native video window.</summary>
    public Window? ForegroundWindow { get; private set; }

    private void OnMediaPlayerChanged(MediaPlayer? oldPlayer, MediaPlayer? newPlayer)
    {
        if (oldPlayer != null)
        {
            oldPlayer.Hwnd = IntPtr.Zero;
        }
        if (newPlayer != null && _videoHwnd != IntPtr.Zero)
        {
            newPlayer.Hwnd = _videoHwnd;
        }
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        _videoHwnd = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS,
            0, 0, 1, 1, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (MediaPlayer != null)
        {
            MediaPlayer.Hwnd = _videoHwnd;
        }
        return new HandleRef(this, _videoHwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        // WPF keeps the native window of a closed view and destroys it when the dispatcher shuts
        // down, after App.OnExit has disposed the players; a disposed player has no native
        // instance left to clear.
        if (MediaPlayer != null && MediaPlayer.NativeReference != IntPtr.Zero)
        {
            MediaPlayer.Hwnd = IntPtr.Zero;
        }
        DestroyWindow(hwnd.Handle);
        _videoHwnd = IntPtr.Zero;
    }

    private void AttachForeground()
    {
        _owner = Window.GetWindow(this);
        if (_owner == null || ForegroundWindow != null)
        {
            return;
        }
        ForegroundWindow = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            Owner = _owner,
            Content = _content
        };
        // The overlay binds through the DataContext it would have inherited inside the control.
        ForegroundWindow.SetBinding(FrameworkElement.DataContextProperty,
            new System.Windows.Data.Binding(nameof(DataContext)) { Source = this });
        _owner.LocationChanged += Owner_Moved;
        _owner.SizeChanged += Owner_Moved;
        _owner.StateChanged += Owner_Moved;
        UpdateForeground();
    }

    private void DetachForeground()
    {
        if (_owner != null)
        {
            _owner.LocationChanged -= Owner_Moved;
            _owner.SizeChanged -= Owner_Moved;
            _owner.StateChanged -= Owner_Moved;
        }
        if (ForegroundWindow != null)
        {
            ForegroundWindow.Content = null;
            ForegroundWindow.Close();
            ForegroundWindow = null;
        }
    }

    private void Owner_Moved(object? sender, EventArgs e) => UpdateForeground();

    private void UpdateForeground()
    {
        var window = ForegroundWindow;
        if (window == null || _owner == null)
        {
            return;
        }
        if (!IsVisible || _owner.WindowState == WindowState.Minimized || ActualWidth <= 0 || ActualHeight <= 0
            || PresentationSource.FromVisual(this) is not { CompositionTarget: { } target })
        {
            window.Hide();
            return;
        }
        // Screen pixels back to the device-independent units that Window.Left/Top use.
        var fromDevice = target.TransformFromDevice;
        var topLeft = fromDevice.Transform(PointToScreen(new Point(0, 0)));
        var bottomRight = fromDevice.Transform(PointToScreen(new Point(ActualWidth, ActualHeight)));
        window.Left = topLeft.X;
        window.Top = topLeft.Y;
        window.Width = Math.Max(0, bottomRight.X - topLeft.X);
        window.Height = Math.Max(0, bottomRight.Y - topLeft.Y);
        if (!window.IsVisible)
        {
            window.Show();
        }
    }

    protected override void Dispose(bool disposing)
    {
        DetachForeground();
        base.Dispose(disposing);
    }

    private const int WS_CHILD = 0x40000000;
    private const int WS_VISIBLE = 0x10000000;
    private const int WS_CLIPCHILDREN = 0x02000000;
    private const int WS_CLIPSIBLINGS = 0x04000000;

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);
}
