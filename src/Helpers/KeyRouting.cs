using System.Windows.Input;

namespace MiteZo.Helpers;

/// <summary>
/// What the main window does with a key press before any control sees it.
/// </summary>
public enum KeyRouteAction
{
    /// <summary>The key goes on to the focused control as usual.</summary>
    Ignore,
    DeleteSelectedItems,
    PasteIntoPlaylist,
    /// <summary>One of the presentation shortcuts: handed to Window_KeyDown.</summary>
    ForwardToWindow
}

/// <summary>
/// Decides where a window-level key press goes. The keys are the shortcuts the help pane lists
/// under Presentation Control.
/// </summary>
public static class KeyRouting
{
    /// <summary>
    /// While a TextBox (a Notes cell) has focus every key is typing, Ctrl+V and Delete included.
    /// Delete acts only while the playlist has the keyboard, and only when canDelete allows it;
    /// canDelete is not called for any other key. Keys that are no shortcut are left to the
    /// focused control, so Tab and the like keep working.
    /// </summary>
    public static KeyRouteAction Decide(Key key, ModifierKeys modifiers, bool focusInTextBox, bool playlistFocused, Func<bool> canDelete)
    {
        if (focusInTextBox)
        {
            return KeyRouteAction.Ignore;
        }

        if (key == Key.Delete)
        {
            return playlistFocused && canDelete() ? KeyRouteAction.DeleteSelectedItems : KeyRouteAction.Ignore;
        }

        if (key == Key.V && modifiers == ModifierKeys.Control)
        {
            return KeyRouteAction.PasteIntoPlaylist;
        }

        switch (key)
        {
            // Key.Enter is the same value as Key.Return.
            case Key.Space:
            case Key.Return:
            case Key.P:
            case Key.S:
            case Key.M:
            case Key.Left:
            case Key.Up:
            case Key.PageUp:
            case Key.Right:
            case Key.Down:
            case Key.PageDown:
            case Key.Escape:
                return KeyRouteAction.ForwardToWindow;
            default:
                return KeyRouteAction.Ignore;
        }
    }
}
