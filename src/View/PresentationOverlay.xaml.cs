/*
 * A user control for a presentation overlay with a control box whose visibility can be bound and a
 * video position slider. The slider's preview mouse moves are raised again as a bubbling routed
 * event from the overlay itself. Code outside the control can then react to movement over the
 * slider by handling SliderPreviewMouseMoved, without reaching into the template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MiteZo.View;

/// <summary>
/// Interaction logic for PresentationOverlay.xaml
/// </summary>
public partial class PresentationOverlay : UserControl
{
    public Visibility ControlBoxVisibility
    {
        get => (Visibility)GetValue(ControlBoxVisibilityProperty);
        set => SetValue(ControlBoxVisibilityProperty, value);
    }
    /// <summary>
    /// The control box is collapsed by default until a binding or setter makes it visible.
    /// </summary>
    public static readonly DependencyProperty ControlBoxVisibilityProperty = DependencyProperty.Register("ControlBoxVisibility", typeof(Visibility), typeof(PresentationOverlay), new PropertyMetadata(Visibility.Collapsed));

    /// <summary>
    /// Because the event bubbles, ancestors of the overlay can handle it, and not only the overlay
    /// itself.
    /// </summary>
    public static readonly RoutedEvent SliderPreviewMouseMovedEvent = EventManager.RegisterRoutedEvent("SliderPreviewMouseMoved", RoutingStrategy.Bubble, typeof(MouseEventHandler), typeof(PresentationOverlay));
    public event MouseEventHandler SliderPreviewMouseMoved
    {
        add => AddHandler(SliderPreviewMouseMovedEvent, value);
        remove => RemoveHandler(SliderPreviewMouseMovedEvent, value);
    }

    public PresentationOverlay()
    {
        InitializeComponent();
    }

    private void VideoPositionSlider_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // A new event object is created with the original mouse device and timestamp, so handlers
        // see the same input moment. The slider's own event object is left unchanged and keeps
        // routing as before.
        var eventArgs = new MouseEventArgs(e.MouseDevice, e.Timestamp)
        {
            RoutedEvent = SliderPreviewMouseMovedEvent
        };
        RaiseEvent(eventArgs);
    }
}
