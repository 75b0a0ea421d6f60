using MiteZo.Helpers;
using MiteZo.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MiteZo.View
{
    public partial class SettingsWindow : Window
    {
        private readonly SettingsWindowVM _settingsWindowVM;

        public SettingsWindow(SettingsWindowVM settingsWindowVM)
        {
            // CenterOwner in the XAML centres on Owner, so Owner has to be set before the window
            // is shown.
            Owner = Application.Current.MainWindow;
            InitializeComponent();
            MiteZo.Helpers.WindowAppearance.Attach(this);
            _settingsWindowVM = settingsWindowVM;
            DataContext = _settingsWindowVM;
            // Placed after Owner is assigned, because the fit is worked out against the owner's
            // screen.
            WindowFit.FitToOwnerScreen(this);

            // Refreshed on every load, not once in the constructor, so the Live lock and video
            // state match the moment the window appears.
            Loaded += (_, _) =>
            {
                _settingsWindowVM.RefreshLiveLock();
                _settingsWindowVM.RefreshProgramViewVideo();
            };
        }

        // Shows the help text of whichever setting row the pointer or keyboard focus is on.
        private void SettingRow_ShowHelp(object sender, RoutedEventArgs e)
        {
            // Only rows whose Tag is a string key show help; any other sender is ignored.
            if (sender is FrameworkElement row && row.Tag is string key)
            {
                _settingsWindowVM.ShowHelp(key);
            }
        }

        // A locked setting cannot be changed while Live is running, but a plainly disabled control
        // says nothing about why it is greyed out. Catching the click on the wrapping row explains
        // it instead of just ignoring it.
        private void LockedSetting_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _settingsWindowVM.ShowLiveLockedMessage();
            // Marking it handled keeps the click from going on up the tree to the window's
            // MouseDown.
            e.Handled = true;
        }

        //Cancel Button
        private void SettingsCancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        //OK Button  Close Settings Window
        private async void btnClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Close runs only after a successful save. If saving throws, the window stays open
                // with the edits and the error is only logged.
                await _settingsWindowVM.SaveSettings();
                Close();
            }
            catch (Exception exception)
            {
                Serilog.Log.Warning(exception, "Settings window: closing failed.");
            }
        }

        // Blocks the same screen from carrying both roles; see
        // SettingsWindowVM.EnforceDisplayMutualExclusion. The corrected indexes are always written
        // back rather than assuming one of them changed.
        private void PresentationDisplaysComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The last argument says which box the user just left: true here for the presentation
            // box.
            var (presentation, mediaControl) = _settingsWindowVM.EnforceDisplayMutualExclusion(
                PresentationDisplaysComboBox.SelectedIndex, MediaControlDisplaysComboBox.SelectedIndex, true);
            PresentationDisplaysComboBox.SelectedIndex = presentation;
            MediaControlDisplaysComboBox.SelectedIndex = mediaControl;
        }

        private void MediaControlDisplaysComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // False here: the media control box was the one just left.
            var (presentation, mediaControl) = _settingsWindowVM.EnforceDisplayMutualExclusion(
                PresentationDisplaysComboBox.SelectedIndex, MediaControlDisplaysComboBox.SelectedIndex, false);
            PresentationDisplaysComboBox.SelectedIndex = presentation;
            MediaControlDisplaysComboBox.SelectedIndex = mediaControl;
        }
    }
}
