/*
 * Value that IMessageBoxService.Show returns to report which button answered it.
 */
namespace MiteZo.Model;

public enum MessageResult
{
    None,
    OK,
    Cancel,
    Yes,
    No
}
