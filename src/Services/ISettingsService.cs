/*
 * The user's settings: InitializeAsync loads them, SaveSettings stores them, and DisplaysChanged
 * signals display changes. Displays are reached by name as WinForms Screen objects, with
 * ScreenMode and the leftmost and rightmost surface edges summing up the layout.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using MiteZo.Model;

namespace MiteZo.Services;

/// <summary>The user's settings (user.config) and the displays they name.</summary>
public interface ISettingsService : INotifyPropertyChanged
{
    event EventHandler? DisplaysChanged;

    UserSettings USettings { get; }
    DisplayType ScreenMode { get; }
    double MinScreenSurfaceLeft { get; }
    double MaxScreenSurfaceRight { get; }
    Collection<AudioDeviceItem> AudioDevices { get; }

    Task InitializeAsync();
    void CheckCurrentDisplays();
    void InitializePresentationScreen();
    Task<ResultWrapper<bool>> SaveSettings();
    int GetPresentationImageWidth();
    System.Windows.Forms.Screen GetDisplayByName(string deviceName);
    List<string> GetAllDisplayNames();
    Task IdentifyScreens();
}
