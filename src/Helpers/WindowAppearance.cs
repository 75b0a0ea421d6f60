using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using MiteZo.Services;

namespace MiteZo.Helpers;

/// <summary>
/// Gives a window the look of the current theme: the theme's Window style, and a title bar that
/// is dark or light to match the window's background.
/// </summary>
public static class WindowAppearance
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Call after InitializeComponent. The title bar follows later theme changes too, because a
    /// theme swap changes the window's Background.
    /// </summary>
    public static void Attach(Window window)
    {
        // A style keyed by the Window type in the application resources does not reach classes
        // derived from Window, so it is referenced here. A window with its own style keeps it.
        if (window.ReadLocalValue(FrameworkElement.StyleProperty) == DependencyProperty.UnsetValue)
        {
            window.SetResourceReference(FrameworkElement.StyleProperty, typeof(Window));
        }

        // The descriptor holds on to the window until the handler is removed, so it is removed on
        // close.
        var background = DependencyPropertyDescriptor.FromProperty(Control.BackgroundProperty, typeof(Window));
        EventHandler backgroundChanged = (_, _) => ApplyTitleBar(window);
        background.AddValueChanged(window, backgroundChanged);
        window.Closed += (_, _) => background.RemoveValueChanged(window, backgroundChanged);

        // Before SourceInitialized there is no window handle to set the title bar on.
        window.SourceInitialized += (_, _) => ApplyTitleBar(window);
    }

    private static void ApplyTitleBar(Window window)
    {
        nint hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == nint.Zero || window.Background is not SolidColorBrush brush)
        {
            return;
        }

        // The same line ContrastColors draws between light and dark backgrounds.
        int dark = ContrastColors.Luminance(brush.Color) > 0.18 ? 0 : 1;
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
    }
}
