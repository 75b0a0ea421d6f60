using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Screen = System.Windows.Forms.Screen;

namespace MiteZo.Helpers;

/// <summary>
/// Places windows on screens in physical pixels. Left and Top are device-independent units that
/// WPF scales by the DPI of the screen the window is on now, so with screens of different scaling
/// they can land a window on the wrong screen.
/// </summary>
public static class WindowPlacement
{
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(nint hwnd, nint hwndInsertAfter, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// The device name of the screen holding the larger part of the window, or null while the
    /// window has no handle.
    /// </summary>
    public static string? CurrentScreenName(Window window)
    {
        nint hwnd = new WindowInteropHelper(window).Handle;
        return hwnd == nint.Zero ? null : Screen.FromHandle(hwnd).DeviceName;
    }

    /// <summary>
    /// Moves the window onto the screen and sizes it to the screen's bounds. False when the window
    /// has no handle yet or Windows refuses the move.
    /// </summary>
    public static bool MoveToScreen(Window window, Screen screen)
    {
        nint hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == nint.Zero)
        {
            return false;
        }

        var bounds = screen.Bounds;
        return SetWindowPos(hwnd, nint.Zero, bounds.X, bounds.Y, bounds.Width, bounds.Height, SWP_NOZORDER | SWP_NOACTIVATE);
    }
}
