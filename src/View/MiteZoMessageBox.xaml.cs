/*
 * A themed replacement for the standard message box, built from a window and a nested view model
 * that the XAML binds to. The view model chooses which buttons are visible and which are default
 * from the requested button set. Each button command records a result, sets DialogResult and
 * closes the window. A matching stock system icon is loaded through user32 and converted into a
 * WPF image.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MiteZo.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MiteZo.View;

public partial class MiteZoMessageBox : Window
{
    public MiteZoMessageBox(
        string message, 
        string caption, 
        MessageBoxButton buttons, 
        MessageBoxImage image, 
        string? okText = null, 
        string? cancelText = null, 
        bool okIsDefault = true)
    {
        Owner = Application.Current.MainWindow;
        InitializeComponent();
        WindowAppearance.Attach(this);
        // The view model is given this window so its commands can set DialogResult and close it.
        // The DataContext is set after InitializeComponent and the appearance setup.
        DataContext = new MiteZoMessageBoxViewModel(this, message, caption, buttons, image, okText, cancelText, okIsDefault);
    }

    /// <summary>
    /// Result holds the exact button pressed, while DialogResult only separates positive answers
    /// from negative ones.
    /// </summary>
    public class MiteZoMessageBoxViewModel : ObservableObject
    {
        private readonly Window _window;
        private MessageBoxResult _result;
        private readonly MessageBoxButton Buttons;
        private readonly bool _okIsDefault;

        private const int IDI_ERROR = 32513;
        private const int IDI_QUESTION = 32514;
        private const int IDI_WARNING = 32515;
        private const int IDI_INFORMATION = 32516;

        [DllImport("user32.dll")]
        private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

        public string Message { get; }
        public string Caption { get; }
        public ImageSource? IconSource { get; }

        /// <summary>
        /// These visibility flags work in pairs: OK shows for OK and OKCancel, Cancel for OKCancel
        /// and YesNoCancel, and Yes and No together for YesNo and YesNoCancel.
        /// </summary>
        public bool IsOkVisible => Buttons is MessageBoxButton.OK or MessageBoxButton.OKCancel;
        public bool IsCancelVisible => Buttons is MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel;
        public bool IsYesVisible => Buttons is MessageBoxButton.YesNoCancel or MessageBoxButton.YesNo;
        public bool IsNoVisible => Buttons is MessageBoxButton.YesNoCancel or MessageBoxButton.YesNo;

        /// <summary>
        /// Example: with OKCancel and okIsDefault false, IsOkDefault is false and
        /// IsCancelEnterDefault is true, so Enter triggers Cancel. With OKCancel and okIsDefault
        /// true, OK takes Enter instead. IsCancelDefault is true for OKCancel either way.
        /// </summary>
        public bool IsOkDefault => _okIsDefault && (Buttons == MessageBoxButton.OK || Buttons == MessageBoxButton.OKCancel);
        public bool IsCancelDefault => Buttons == MessageBoxButton.OKCancel;
        public bool IsCancelEnterDefault => !_okIsDefault && Buttons == MessageBoxButton.OKCancel;
        /// <summary>
        /// For YesNo and YesNoCancel, Yes is always the default, and no flag here lets No take it.
        /// </summary>
        public bool IsYesDefault => Buttons is MessageBoxButton.YesNoCancel or MessageBoxButton.YesNo;

        public string OkText { get; }
        public string CancelText { get; }
        public string YesText => "Yes";
        public string NoText => "No";

        public IRelayCommand OkCommand { get; }
        public IRelayCommand CancelCommand { get; }
        public IRelayCommand YesCommand { get; }
        public IRelayCommand NoCommand { get; }
        public IRelayCommand CloseCommand { get; }

        public MiteZoMessageBoxViewModel(
            Window window, 
            string message, 
            string caption, 
            MessageBoxButton buttons, 
            MessageBoxImage image, 
            string? okText = null, 
            string? cancelText = null,
            bool okIsDefault = true)
        {
            _window = window;
            Message = message;
            Caption = caption;
            Buttons = buttons;
            // When no custom label is given, the captions fall back to the usual OK and Cancel.
            OkText = okText ?? "OK";
            CancelText = cancelText ?? "Cancel";
            _okIsDefault = okIsDefault;
            IconSource = GetIcon(image);

            OkCommand = new RelayCommand(() => CloseWithResult(MessageBoxResult.OK));
            CancelCommand = new RelayCommand(() => CloseWithResult(MessageBoxResult.Cancel));
            YesCommand = new RelayCommand(() => CloseWithResult(MessageBoxResult.Yes));
            NoCommand = new RelayCommand(() => CloseWithResult(MessageBoxResult.No));
            // Closing the box without pressing a button gives Cancel, so Result and DialogResult
            // match an explicit Cancel.
            CloseCommand = new RelayCommand(() => CloseWithResult(MessageBoxResult.Cancel));
        }

        private void CloseWithResult(MessageBoxResult result)
        {
            _result = result;
            // Only OK and Yes set DialogResult to true. Cancel and No both give false, so callers
            // that need to tell No from Cancel must read Result.
            _window.DialogResult = result is MessageBoxResult.OK or MessageBoxResult.Yes;
            _window.Close();
        }

        public MessageBoxResult Result => _result;

        /// <summary>
        /// Error, Information, Warning and Question map to stock system icons.
        /// MessageBoxImage.None, and any other value, gets no icon and returns null.
        /// </summary>
        private static ImageSource? GetIcon(MessageBoxImage image)
        {
            var iconId = image switch
            {
                MessageBoxImage.Error => IDI_ERROR,
                MessageBoxImage.Information => IDI_INFORMATION,
                MessageBoxImage.Warning => IDI_WARNING,
                MessageBoxImage.Question => IDI_QUESTION,
                _ => 0
            };

            if (iconId == 0)
                return null;

            try
            {
                // LoadIcon with a null module handle asks for a predefined system icon. A zero
                // handle means it was not found, and the method returns null instead of throwing.
                IntPtr hIcon = LoadIcon(IntPtr.Zero, iconId);
                if (hIcon == IntPtr.Zero)
                    return null;

                var bitmapSource = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Freezing the bitmap makes it read-only and usable from any thread.
                bitmapSource.Freeze();
                return bitmapSource;
            }
            catch
            {
                // Any failure during loading or conversion means the box is shown without an icon.
                return null;
            }
        }
    }
}
