/*
 * Translates the app's button and icon enums to their WPF counterparts, shows the dialog, and
 * reads the outcome from the dialog's view model after it closes. If the DataContext is not the
 * expected view model, Show yields MessageResult.None and Confirm yields false.
 */
using MiteZo.Model;
using MiteZo.View;
using System.Windows;

namespace MiteZo.Services;

/// <summary>
/// Shows MiteZoMessageBox as a modal dialog owned by and centered on the main window, without a
/// taskbar entry.
/// </summary>
public class MessageBoxService : IMessageBoxService
{
    /// <summary>
    /// Blocks until the dialog closes. Requires Application.Current to be running, because the
    /// owner is the main window.
    /// </summary>
    public MessageResult Show(string message, string caption = "MiteZo",
                              MessageButtons buttons = MessageButtons.Ok,
                              MessageIcon icon = MessageIcon.None)
    {
        var wpfButtons = MapToWpfButtons(buttons);
        var wpfIcon = MapToWpfIcon(icon);

        var w = new MiteZoMessageBox(message, caption, wpfButtons, wpfIcon)
        {
            Owner = Application.Current.MainWindow,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        w.ShowDialog();

        if (w.DataContext is MiteZoMessageBox.MiteZoMessageBoxViewModel vm)
            return MapToMessageResult(vm.Result);

        return MessageResult.None;
    }

    /// <summary>
    /// Uses OK/Cancel buttons with caller-supplied labels. Only an OK result returns true; closing
    /// the dialog any other way returns false.
    /// </summary>
    public bool Confirm(string message, string caption, string confirmText, string cancelText, MessageIcon icon)
    {
        var w = new MiteZoMessageBox(message, caption,
            MessageBoxButton.OKCancel, MapToWpfIcon(icon), confirmText, cancelText, false)
        {
            Owner = Application.Current.MainWindow,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };

        w.ShowDialog();

        return w.DataContext is MiteZoMessageBox.MiteZoMessageBoxViewModel vm &&
               vm.Result == MessageBoxResult.OK;
    }

    /// <summary>
    /// Values without a case, including Ok, fall back to a single OK button.
    /// </summary>
    private MessageBoxButton MapToWpfButtons(MessageButtons b) => b switch
    {
        MessageButtons.OkCancel => MessageBoxButton.OKCancel,
        MessageButtons.YesNo => MessageBoxButton.YesNo,
        MessageButtons.YesNoCancel => MessageBoxButton.YesNoCancel,
        _ => MessageBoxButton.OK,
    };

    private MessageBoxImage MapToWpfIcon(MessageIcon i) => i switch
    {
        MessageIcon.Information => MessageBoxImage.Information,
        MessageIcon.Warning => MessageBoxImage.Warning,
        MessageIcon.Error => MessageBoxImage.Error,
        MessageIcon.Question => MessageBoxImage.Question,
        _ => MessageBoxImage.None,
    };

    /// <summary>
    /// Results without a case map to MessageResult.None.
    /// </summary>
    private MessageResult MapToMessageResult(MessageBoxResult r) => r switch
    {
        MessageBoxResult.OK => MessageResult.OK,
        MessageBoxResult.Yes => MessageResult.Yes,
        MessageBoxResult.No => MessageResult.No,
        MessageBoxResult.Cancel => MessageResult.Cancel,
        _ => MessageResult.None,
    };
}
