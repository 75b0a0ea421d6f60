/*
 * Theme choices that IThemeService.SetTheme accepts, including following the system.
 */
namespace MiteZo.Services;

public enum AppTheme
{
    Dark,
    Light,
    System
}
