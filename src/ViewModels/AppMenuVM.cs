/*
 * Backs the application menu: each RelayCommand method becomes a generated command that opens a
 * window through the window service, opens the online help link, or closes the main window.
 * Commands guarded by the blockedByLive callback pass it a feature name and return without doing
 * anything when it answers true, so the decision about a running show is made outside this class.
 */
using MiteZo.Helpers;
using MiteZo.Model;
using MiteZo.Services;
using MiteZo.View;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;

namespace MiteZo.ViewModels
{
    public partial class AppMenuVM : ObservableObject
    {
        private readonly IWindowService _windowService;
        private readonly IMessageBoxService _messageBoxService;
        private readonly IExternalLinkService _externalLinkService;
        private readonly AppSettings _appSettings;
        private readonly StatusBarVM _statusBar;
        /// <summary>
        /// Given a feature name, answers whether that feature is blocked right now;
        /// OpenUpdateWindow and OpenLicenseWindow consult it before opening their windows.
        /// </summary>
        private readonly Func<string, bool> _blockedByLive;

        public AppMenuVM(
            IWindowService windowService,
            IMessageBoxService messageBoxService,
            IExternalLinkService externalLinkService,
            AppSettings appSettings,
            StatusBarVM statusBar,
            Func<string, bool> blockedByLive)
        {
            _windowService = windowService;
            _messageBoxService = messageBoxService;
            _externalLinkService = externalLinkService;
            _appSettings = appSettings;
            _statusBar = statusBar;
            _blockedByLive = blockedByLive;
        }

        [RelayCommand]
        public void ExitApplication(System.Windows.Window mainWindow)
        {
            // With the null-conditional call, a command invoked without a window parameter does
            // nothing.
            mainWindow?.Close(); // Close the current window gracefully
        }

        [RelayCommand]
        public void ConfigureMiteZo()
        {
            _windowService.ShowSettingsWindow();
            _statusBar.PreviewText = "Requested MiteZo Settings.";
        }

        /// <summary>
        /// A Task return makes the toolkit generate an async command, while the body does its work
        /// synchronously and returns an already completed task on both paths.
        /// </summary>
        [RelayCommand]
        public Task OpenUpdateWindow()
        {
            // Not available while a show is running.
            if (_blockedByLive("Check For Updates"))
            {
                return Task.CompletedTask;
            }

            _windowService.ShowUpdateWindow();
            return Task.CompletedTask;
        }

        [RelayCommand]
        public void AboutMiteZo()
        {
            string status = "";

            status += "Software Version: " + _appSettings.AppShortVersion + "\n\n";
            status += _appSettings.Copyright + " " + _appSettings.Company + "\n\n";
            status += "\"Simple Software For Everyone\"";

            _windowService.ShowAboutWindow(status);
        }

        [RelayCommand]
        public void SendFeedback()
        {
            _windowService.ShowFeedbackWindow();
        }

        [RelayCommand]
        public void OpenLicenseWindow()
        {
            // The licence window does not open while a show is running.
            if (_blockedByLive("License Management"))
            {
                return;
            }

            _windowService.ShowLicenseWindow();
        }

        [RelayCommand]
        public void OpenOnlineHelp()
        {
            // A false result from TryOpenUrl means the page did not open, and the user then gets
            // an error box instead of a silent failure.
            if (!_externalLinkService.TryOpenUrl(_appSettings.HelpUrl))
            {
                _messageBoxService.Show(
                    "Unable to open the online help page. Please try again later.",
                    "MiteZo",
                    MessageButtons.Ok,
                    MessageIcon.Error);
            }
        }
    }
}
