/*
 * Shows the license dialog bound to its view model, owned by the main window, with a button that
 * closes it.
 */
using System.Windows;
using MiteZo.Helpers;
using MiteZo.ViewModels;

namespace MiteZo.View;

public partial class LicenseWindow : Window
{
    public LicenseWindow(LicenseWindowVM licenseWindowVM)
    {
        // The owner is set before InitializeComponent, the same order the other dialogs in this
        // folder use.
        Owner = Application.Current.MainWindow;
        DataContext = licenseWindowVM;
        InitializeComponent();
        WindowAppearance.Attach(this);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
