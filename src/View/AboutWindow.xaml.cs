/*
 * Code-behind for a borderless About dialog owned by the main window, which opens modal text
 * viewers for release notes and acknowledgements and handles its own dragging, minimizing and
 * closing. The constructor sets the owner, loads the XAML and then attaches the shared window
 * appearance, in that order.
 */
using System.Windows;
using System.Windows.Input;
using MiteZo.Helpers;
using MiteZo.Services;

namespace MiteZo.View;

public partial class AboutWindow : Window
{
    private readonly IThemeService _themeService;
    private readonly ISettingsService _settingsService;

    public AboutWindow(IThemeService themeService, ISettingsService settingsService)
    {
        _themeService = themeService;
        _settingsService = settingsService;

        // Setting the owner before the window is shown keeps this dialog above the main window and
        // lets it minimize and restore together with it.
        Owner = Application.Current.MainWindow;
        InitializeComponent();
        // Called after InitializeComponent so the appearance is applied to a window whose XAML
        // content is already loaded.
        WindowAppearance.Attach(this);
    }

    private void ReleaseNotesButton_Click(object sender, RoutedEventArgs e)
    {
        // Release notes are loaded and then turned into display text by the formatter before the
        // viewer opens. ShowDialog blocks here until the viewer closes.
        var viewer = new TextViewerWindow(this, "Release Notes", ReleaseNotesFormatter.Build(ReleaseNotesProvider.Load()));
        viewer.ShowDialog();
    }

    private void AcknowledgementsButton_Click(object sender, RoutedEventArgs e)
    {
        // Acknowledgements are shown as loaded, with no formatting step, in a fixed-width font.
        var viewer = new TextViewerWindow(this, "Acknowledgements", AcknowledgementsProvider.Load(), fixedWidthFont: true);
        viewer.ShowDialog();
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only called while the left button is down, so right or middle clicks on the
        // window do not start a drag.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void btnMinimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
