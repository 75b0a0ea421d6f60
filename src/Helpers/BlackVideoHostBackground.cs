using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace MiteZo.Helpers;

/// <summary>
/// Paints the video host black rather than the grey of a system dialog, so the video area is
/// black before the first frame, between clips and around a picture that does not fill it.
/// </summary>
public static class BlackVideoHostBackground
{
    private const int WM_CTLCOLORSTATIC = 0x0138;
    private const int BLACK_BRUSH = 4;

    [DllImport("gdi32.dll")]
    private static extern nint GetStockObject(int fnObject);

    /// <summary>
    /// The VideoView's native window is a plain "static" child of the window, and a static
    /// window asks its parent for the brush to paint its background with. The window answers with
    /// the stock black brush, which is never freed. Call before the window is shown.
    /// </summary>
    public static void Attach(Window window)
    {
        window.SourceInitialized += (_, _) =>
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
            source?.AddHook((nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) =>
            {
                if (msg != WM_CTLCOLORSTATIC)
                {
                    return nint.Zero;
                }

                handled = true;
                return GetStockObject(BLACK_BRUSH);
            });
        };
    }
}
