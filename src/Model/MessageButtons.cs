/*
 * Button sets a message box can offer, passed to IMessageBoxService.Show.
 */
namespace MiteZo.Model;

public enum MessageButtons
{
    Ok,
    OkCancel,
    YesNo,
    YesNoCancel
}
