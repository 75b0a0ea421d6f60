/*
 * Shows messages and confirmations; Show defaults to an OK button, no icon and the program's name
 * as caption.
 */
using MiteZo.Model;

namespace MiteZo.Services;

public interface IMessageBoxService
{
    MessageResult Show(string message, string caption = "MiteZo", MessageButtons buttons = MessageButtons.Ok, MessageIcon icon = MessageIcon.None);
    bool Confirm(string message, string caption, string confirmText, string cancelText, MessageIcon icon);
}
