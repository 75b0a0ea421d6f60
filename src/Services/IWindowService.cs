/*
 * The program's windows: the presentation window can be shown, hidden, made full screen or normal,
 * and can have its player reattached and its background set, restored or preloaded. The program
 * view reads its slide and video visibilities, live image and background brush from here.
 * PresentationWindowClosedByUser reports a close by the user. The Show calls open the about,
 * feedback, settings, update and licence windows.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MiteZo.Services;

public interface IWindowService : INotifyPropertyChanged
{
    event EventHandler PresentationWindowClosedByUser;

    bool PresentationWindowIsLive { get; }
    bool PresentationWindowIsFullScreen { get; }
    bool WindowsSaveSettingsEnabled { get; }
    Visibility ProgramSlideViewerVisibility { get; }
    Visibility ProgramVideoPlayerVisibility { get; }
    BitmapSource ProgramLiveImage { get; }
    Brush ProgramBackgroundBrush { get; }

    void SetPresentationWindowNormal();
    void SetPresentationWindowFullScreen();
    void HidePresentationWindow();
    void ReattachPresentationPlayer();
    void ShowPresentationWindow();
    void ShowAboutWindow(string message);
    void ShowFeedbackWindow();
    void ShowSettingsWindow();
    void ShowUpdateWindow();
    void ShowLicenseWindow();
    void ShowLicenseLimitWindow();
    void SetPresentationBackground(string selectedBackgroundItem, Brush backgroundColor, BitmapSource backgroundImage);
    void RestorePresentationBackground();
    Task PreloadPresentationBackgroundAsync();
    Task<BitmapSource> GetBackgroundImageAsync(string path);
}
