using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace MiteZo.View
{
    /// <summary>
    /// Read-only viewer for a body of plain or styled text. Owned by the parent window and
    /// fitted within that window's screen.
    /// </summary>
    public partial class TextViewerWindow : Window
    {
        public TextViewerWindow(Window owner, string title, string text, bool fixedWidthFont)
            : this(owner, title)
        {
            ContentTextBox.Text = text;

            if (fixedWidthFont)
            {
                // A fixed-width font with no wrapping keeps columns lined up; the XAML's
                // horizontal scroll bar handles long lines.
                ContentTextBox.FontFamily = new FontFamily("Consolas");
                ContentTextBox.FontSize = 12;
                ContentTextBox.TextWrapping = TextWrapping.NoWrap;
            }
            else
            {
                ContentTextBox.TextWrapping = TextWrapping.Wrap;
            }
        }

        /// <summary>
        /// Viewer for styled text. Plain strings go through a TextBox, which cannot render bullets, bold
        /// or point sizes, so styled text is shown as a FlowDocument instead.
        /// </summary>
        public TextViewerWindow(Window owner, string title, FlowDocument document)
            : this(owner, title)
        {
            ContentTextBox.Visibility = Visibility.Collapsed;
            DocumentBorder.Visibility = Visibility.Visible;
            ContentDocumentViewer.Document = document;
        }

        /// <summary>
        /// Both public constructors run this first, so the controls exist before they set text or a
        /// document.
        /// </summary>
        private TextViewerWindow(Window owner, string title)
        {
            Owner = owner;
            InitializeComponent();
            MiteZo.Helpers.WindowAppearance.Attach(this);

            Title = title;
            // Both controls get the title, because which one is visible depends on the constructor
            // used.
            System.Windows.Automation.AutomationProperties.SetName(ContentTextBox, title);
            System.Windows.Automation.AutomationProperties.SetName(ContentDocumentViewer, title);

            MiteZo.Helpers.WindowFit.FitToOwnerScreen(this);
        }
    }
}
