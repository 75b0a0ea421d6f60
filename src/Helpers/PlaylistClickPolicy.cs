using System.Windows.Input;

namespace MiteZo.Helpers;

public enum PlaylistMouseDownAction
{
    /// <summary>The ListBox handles the press on its own (Ctrl or Shift selection).</summary>
    None,
    /// <summary>
    /// The press lands on a row of a multi-selection: the selection is kept for a possible drag
    /// and reduced to the row on release.
    /// </summary>
    DeferCollapse,
    /// <summary>A plain click: the row becomes the queued item.</summary>
    QueueItem
}

/// <summary>
/// How a left click on a playlist row treats the selection, so a multi-selection can be dragged
/// as a whole and still be reduced to one row by a plain click.
/// </summary>
public static class PlaylistClickPolicy
{
    public static PlaylistMouseDownAction OnMouseDown(ModifierKeys modifiers, bool isSelected, int selectedCount)
    {
        // Ctrl adds or removes a row and Shift extends a range; neither changes the queued item.
        if ((modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
        {
            return PlaylistMouseDownAction.None;
        }

        return isSelected && selectedCount > 1
            ? PlaylistMouseDownAction.DeferCollapse
            : PlaylistMouseDownAction.QueueItem;
    }

    /// <summary>
    /// True when the release ends a deferred plain click: no drag followed, no Ctrl or Shift is
    /// held now, and the row is still part of a multi-selection.
    /// </summary>
    public static bool ShouldCollapseOnMouseUp(bool deferred, bool dragStarted, ModifierKeys modifiers, bool isSelected, int selectedCount)
    {
        return deferred
            && !dragStarted
            && (modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0
            && isSelected
            && selectedCount > 1;
    }
}
