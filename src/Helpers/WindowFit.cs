using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Screen = System.Windows.Forms.Screen;

namespace MiteZo.Helpers;

public static class WindowFit
{
    /// <summary>
    /// Shrinks the window, where needed, to the working area of the screen its owner is on, so a
    /// dialog sized for a large screen still fits a small one. Owner must be set first; a window
    /// without one is left as it is.
    /// </summary>
    public static void FitToOwnerScreen(Window window)
    {
        var owner = window.Owner;
        if (owner == null)
        {
            return;
        }

        nint ownerHwnd = new WindowInteropHelper(owner).Handle;
        var screen = ownerHwnd != nint.Zero ? Screen.FromHandle(ownerHwnd) : Screen.PrimaryScreen;
        if (screen == null)
        {
            return;
        }

        // The working area is in physical pixels; Width and Height are device-independent units.
        var dpi = VisualTreeHelper.GetDpi(owner);
        double availableWidth = screen.WorkingArea.Width / dpi.DpiScaleX;
        double availableHeight = screen.WorkingArea.Height / dpi.DpiScaleY;

        if (window.Width > availableWidth)
        {
            window.Width = availableWidth;
        }

        if (window.Height > availableHeight)
        {
            window.Height = availableHeight;
        }
    }
}
