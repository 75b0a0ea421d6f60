/*
 * Icon choice that IMessageBoxService.Show and Confirm take, None included.
 */
namespace MiteZo.Model;

public enum MessageIcon
{
    None,
    Information,
    Question,
    Warning,
    Error
}
