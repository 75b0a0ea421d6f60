/*
 * Single or multiple display setup, as ISettingsService.ScreenMode reports it.
 */
namespace MiteZo.Services;

public enum DisplayType
{
    Single,
    Multi
}
