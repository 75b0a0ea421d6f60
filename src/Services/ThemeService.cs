using System.Windows;
using Microsoft.Win32;

namespace MiteZo.Services;

/// <summary>
/// Swaps the colour dictionary (Themes/Dark.xaml or Themes/Light.xaml, or Themes/Contrast.xaml while
/// a Windows contrast theme is on) merged into the application resources. Windows read its brushes
/// through DynamicResource, so they change at once.
/// </summary>
public sealed class ThemeService : IThemeService
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private AppTheme _theme = AppTheme.Dark;

    public ThemeService()
    {
        // A Windows contrast theme turned on or off: the chosen theme gives way to it or applies again.
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.HighContrast))
            {
                SetTheme(_theme);
            }
        };
    }

    public void SetTheme(AppTheme theme)
    {
        _theme = theme;
        // System takes the Windows app theme as it is now.
        if (theme == AppTheme.System)
        {
            theme = WindowsAppsUseLightTheme() ? AppTheme.Light : AppTheme.Dark;
        }
        // While a Windows contrast theme is on, the windows take its colours instead.
        string name = SystemParameters.HighContrast ? "Contrast" : theme.ToString();

        var dictionaries = Application.Current.Resources.MergedDictionaries;
        var themeDictionary = new ResourceDictionary { Source = new Uri($"pack://application:,,,/Themes/{name}.xaml") };
        // App.xaml merges the default theme, so there is normally one to replace.
        var current = dictionaries.FirstOrDefault(d => d.Source?.OriginalString.Contains("Themes/") == true);
        if (current is not null)
        {
            dictionaries.Remove(current);
        }
        dictionaries.Add(themeDictionary);
    }

    private static bool WindowsAppsUseLightTheme()
    {
        // AppsUseLightTheme is 0 for dark and 1 for light. Without the value (older Windows) apps
        // are light.
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
        return key?.GetValue("AppsUseLightTheme") is not int value || value != 0;
    }
}
