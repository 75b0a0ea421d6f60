/*
 * A small window labelling the display it sits on: SetDisplay writes the display name, a primary
 * marker and the resolution into its text block and moves the window to the given x and y, while
 * the window can be dragged by a left-button press, minimized or closed from its own buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MiteZo.View
{
    /// <summary>
    /// Interaction logic for ScreenIdentifyWindow.xaml
    /// </summary>
    public partial class ScreenIdentifyWindow : Window
    {
        public ScreenIdentifyWindow()
        {
            // The owner is the application's main window, so this window is tied to it.
            Owner = Application.Current.MainWindow;
            InitializeComponent();
        }
        public void SetDisplay(string display, int x, int y, bool isPrimaryDisplay, int Width, int Height)
        {
            DisplayTextBlock.Text = "Display: " + display;
            if (isPrimaryDisplay)
            {
                DisplayTextBlock.Text += "  (Primary Display)";
            }
            DisplayTextBlock.Text += $"\n\nResolution: {Width} x {Height}";
            Left = x;
            Top = y;

        }
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // DragMove is only valid while the left button is down, which the check above
                // ensures.
                DragMove();
            }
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
}
