/*
 * Applies an AppTheme (dark, light or system) to the program.
 */
namespace MiteZo.Services;

public interface IThemeService
{
    void SetTheme(AppTheme theme);
}
