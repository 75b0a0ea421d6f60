/*
 * Shows the update window: each time it becomes visible it asks its view model to check for an
 * update, offers the fetched release notes as formatted text in a modal viewer, and closes when
 * the user picks Later.
 */
using MiteZo.ViewModels;
using System.Windows;

namespace MiteZo.View
{
    public partial class UpdateWindow : Window
    {
        private UpdateWindowVM _updateWindowVM;

        public UpdateWindow(UpdateWindowVM updateWindowVM)
        {
           
            _updateWindowVM = updateWindowVM;
            InitializeComponent();
            MiteZo.Helpers.WindowAppearance.Attach(this);

            IsVisibleChanged += async (s, e) =>
            {
                // NewValue is true only when the window turns visible, so hiding it does not start
                // another check.
                if ((bool)e.NewValue)
                {
                    await _updateWindowVM.CheckUpdate();
                }
            };
        }

        private void ReleaseNotesButton_Click(object sender, RoutedEventArgs e)
        {
            var notes = string.IsNullOrWhiteSpace(_updateWindowVM.ReleaseNotes)
                ? "Release notes are not available."
                : _updateWindowVM.ReleaseNotes;

            // Formatted bullets and headings, rather than the raw markup.
            new View.TextViewerWindow(this, "Release Notes - Version " + _updateWindowVM.ReleaseVersion,
                Helpers.ReleaseNotesFormatter.Build(notes)).ShowDialog();
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
