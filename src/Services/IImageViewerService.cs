/*
 * A zoomable, pannable image: UpdateImage supplies the picture, ZoomIn takes the clicked point and
 * the element's size, and panning takes a key or a drag vector; the view applies RenderTransform
 * about its origin.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MiteZo.Services;

public interface IImageViewerService : INotifyPropertyChanged
{
    event EventHandler<BitmapSource>? ImageSourceChanged;
    BitmapSource? ImageSource { get; }
    Transform RenderTransform { get; }
    Point RenderTransformOrigin { get; }
    void UpdateImage(BitmapSource image);
    void ZoomIn(Point clickPoint, Size elementSize);
    void ZoomOut();
    void PanWithKey(Key key);
    void Pan(Vector delta);
}
