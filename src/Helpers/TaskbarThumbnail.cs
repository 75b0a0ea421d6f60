using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using LibVLCSharp.Shared;

namespace MiteZo.Helpers;

/// <summary>
/// Keeps the taskbar preview of a window showing the whole window. VLC's video output clips the
/// preview of the window it plays in to the video area, which in the main window is only the small
/// program view. The clip is cleared again after VLC opens a video output and after the window
/// changes size, when VLC sets it anew.
/// </summary>
public static class TaskbarThumbnail
{
    /// <summary>Gives VLC time to set its clip before it is cleared.</summary>
    private static readonly TimeSpan ClearDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Call once the window is loaded, when it has its handle. Without a player nothing clips the
    /// preview and nothing is done.
    /// </summary>
    public static void KeepFullPreview(Window window, MediaPlayer? mediaPlayer)
    {
        nint hwnd = new WindowInteropHelper(window).Handle;
        if (mediaPlayer == null || hwnd == nint.Zero)
        {
            return;
        }

        var taskbar = (ITaskbarList3)new TaskbarList();
        taskbar.HrInit();

        var clearTimer = new DispatcherTimer(DispatcherPriority.Background, window.Dispatcher) { Interval = ClearDelay };
        clearTimer.Tick += (_, _) =>
        {
            clearTimer.Stop();
            // No rectangle means the whole window. The call fails harmlessly while the window has
            // no taskbar button.
            taskbar.SetThumbnailClip(hwnd, nint.Zero);
        };

        void Restart()
        {
            clearTimer.Stop();
            clearTimer.Start();
        }

        // Vout is raised on a VLC thread, which must not wait on the UI.
        mediaPlayer.Vout += (_, _) => window.Dispatcher.BeginInvoke(Restart);
        window.SizeChanged += (_, _) => Restart();
    }

    [ComImport]
    [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    [ClassInterface(ClassInterfaceType.None)]
    private class TaskbarList
    {
    }

    /// <summary>
    /// Every method up to SetThumbnailClip is declared, because COM finds them by their order.
    /// </summary>
    [ComImport]
    [Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        [PreserveSig] int HrInit();
        [PreserveSig] int AddTab(nint hwnd);
        [PreserveSig] int DeleteTab(nint hwnd);
        [PreserveSig] int ActivateTab(nint hwnd);
        [PreserveSig] int SetActiveAlt(nint hwnd);
        [PreserveSig] int MarkFullscreenWindow(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        [PreserveSig] int SetProgressValue(nint hwnd, ulong completed, ulong total);
        [PreserveSig] int SetProgressState(nint hwnd, int flags);
        [PreserveSig] int RegisterTab(nint hwndTab, nint hwndMdi);
        [PreserveSig] int UnregisterTab(nint hwndTab);
        [PreserveSig] int SetTabOrder(nint hwndTab, nint hwndInsertBefore);
        [PreserveSig] int SetTabActive(nint hwndTab, nint hwndMdi, uint reserved);
        [PreserveSig] int ThumbBarAddButtons(nint hwnd, uint count, nint buttons);
        [PreserveSig] int ThumbBarUpdateButtons(nint hwnd, uint count, nint buttons);
        [PreserveSig] int ThumbBarSetImageList(nint hwnd, nint imageList);
        [PreserveSig] int SetOverlayIcon(nint hwnd, nint icon, [MarshalAs(UnmanagedType.LPWStr)] string description);
        [PreserveSig] int SetThumbnailTooltip(nint hwnd, [MarshalAs(UnmanagedType.LPWStr)] string tip);
        [PreserveSig] int SetThumbnailClip(nint hwnd, nint clip);
    }
}
