using System.Windows;
using System.Windows.Interop;

namespace MiteZo.Helpers;

/// <summary>
/// Keeps the screen saver from starting while a window asks for it. Windows asks the foreground
/// window before it starts the screen saver, and a window that answers the request itself stops
/// it.
/// </summary>
public static class ScreenSaverGuard
{
    private const int WM_SYSCOMMAND = 0x0112;
    private const int SC_SCREENSAVE = 0xF140;

    /// <summary>
    /// shouldBlock is asked each time the screen saver is about to start. Call before the window is
    /// shown: the hook goes in when the window gets its handle.
    /// </summary>
    public static void Attach(Window window, Func<bool> shouldBlock)
    {
        window.SourceInitialized += (_, _) =>
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
            source?.AddHook((nint hwnd, int msg, nint wParam, nint lParam, ref bool handled) =>
            {
                // The low four bits of the command are used by Windows itself and are masked off.
                if (msg == WM_SYSCOMMAND && (wParam & 0xFFF0) == SC_SCREENSAVE && shouldBlock())
                {
                    handled = true;
                }

                return nint.Zero;
            });
        };
    }
}
