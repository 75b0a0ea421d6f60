using System.Windows;

namespace MiteZo.View
{
    /// <summary>
    /// A small, borderless startup splash. It shows a fixed app-name label and a one-line
    /// status readout (StatusLabel) that the caller updates as startup progresses.
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
            // Centred by hand from the fixed XAML size, e.g. a width of 400 on a 1920-wide screen
            // gives Left 760.
            Left = (SystemParameters.PrimaryScreenWidth - Width) / 2;
            Top = (SystemParameters.PrimaryScreenHeight - Height) / 2;
        }

    }
}
