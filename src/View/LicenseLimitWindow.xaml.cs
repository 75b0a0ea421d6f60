/*
 * Code-behind for a dialog shown when a license limit is reached, offering to open the purchase
 * page or close. The purchase link comes from the license service and opens through the shell. Any
 * failure to launch it is reported through the message box service instead of being thrown.
 */
using System.Diagnostics;
using System.Windows;
using MiteZo.Helpers;
using MiteZo.Model;
using MiteZo.Services;

namespace MiteZo.View;

public partial class LicenseLimitWindow : Window
{
    private readonly ILicenseService _licenseService;
    private readonly IMessageBoxService _messageBoxService;

    public LicenseLimitWindow(ILicenseService licenseService, IMessageBoxService messageBoxService)
    {
        _licenseService = licenseService;
        _messageBoxService = messageBoxService;

        Owner = Application.Current.MainWindow;
        InitializeComponent();
        WindowAppearance.Attach(this);
    }

    private void PurchaseLicense_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute must be true so a URL is handed to the system's default handler,
            // because Process.Start cannot run a web address as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = _licenseService.PurchaseLicenseUrl,
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // Every exception from the launch ends up here, and the dialog stays open so the user
            // can try again or close it.
            _messageBoxService.Show("Unable to open the purchase page right now.", "MiteZo", MessageButtons.Ok, MessageIcon.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
