/*
 * Holds one image and the zoom and pan state of a viewer, exposed as bindable properties.
 * UpdateImage runs on the application dispatcher, sets the image and resets scale, offsets and
 * origin to identity. ZoomIn, ZoomOut, PanWithKey and Pan all change the same scale and translate
 * transforms and then raise a change for RenderTransform, so a bound view reads a new group built
 * from both. Panning does nothing while the scale sits at its minimum of 1.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MiteZo.Services
{
    public class ImageViewerService: ObservableObject, IImageViewerService
    {
        private readonly ILogger _logger;
        private BitmapSource? _imageSource;
        public event EventHandler<BitmapSource>? ImageSourceChanged;

        public ImageViewerService(ILogger<ImageViewerService> logger)
        {
            _logger=logger;
        }

        public BitmapSource? ImageSource
        {
            get => _imageSource;
            private set
            {
                // The event fires only when the value really changes and is not null, so clearing
                // the image raises PropertyChanged but not ImageSourceChanged.
                if(SetProperty(ref _imageSource, value)
                    &&value!=null)
                {
                    ImageSourceChanged?.Invoke(
                        this, value);
                }
            }
        }

        /// <summary>
        /// Mirrors the uniform scale of _scaleTransform and stays between MinZoom and MaxZoom.
        /// </summary>
        private double _currentScale = 1.0;
        private readonly ScaleTransform _scaleTransform = new(1.0, 1.0);
        private readonly TranslateTransform _translateTransform = new(0, 0);
        /// <summary>
        /// Not part of RenderTransform; only its X and Y are used, as the running pan total in Pan.
        /// </summary>
        private readonly TranslateTransform _precalcTransform = new(0, 0);


        private const double ZoomFactor = 1.5;
        private const double MinZoom = 1.0;
        private const double MaxZoom = 10.0;
        private const double PanStep = 20.0;
        private const double PanFactor = 1.0;

        /// <summary>
        /// Each read wraps the same two transform objects in a new group, scale first, so the
        /// translation is applied after scaling and is not multiplied by it.
        /// </summary>
        public Transform RenderTransform => new TransformGroup
        {
            Children =
            [
                _scaleTransform,
                _translateTransform
            ]
        };

        private Point _renderTransformOrigin = new Point(0.5, 0.5);
        public Point RenderTransformOrigin
        {
            get => _renderTransformOrigin;
            private set
            {
                _renderTransformOrigin = value;
                OnPropertyChanged(nameof(RenderTransformOrigin));
            }
        }

        public void UpdateImage(BitmapSource image)
        {
            // Invoke waits until the UI thread has run the body, so the reset is finished when
            // UpdateImage returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if(image==null)
                {
                    ImageSource=null;
                    return;
                }

                try
                {
                    ImageSource=image;

                    // A new image starts at scale 1 with no offset and a centred origin, and the
                    // pan total is cleared with it.
                    _currentScale=1.0;
                    _scaleTransform.ScaleX=1.0;
                    _scaleTransform.ScaleY=1.0;
                    _translateTransform.X=0;
                    _translateTransform.Y=0;
                    _precalcTransform.X=0;
                    _precalcTransform.Y=0;
                    RenderTransformOrigin=new Point(0.5, 0.5);

                    // RenderTransform has no setter, so its change has to be raised by hand after
                    // the transforms are edited.
                    OnPropertyChanged(nameof(RenderTransform));
                }
                catch(Exception ex)
                {
                    _logger.LogError(ex, "Failed to update viewer image.");
                    ImageSource=null;
                }
            });
        }
        public void ZoomIn(Point clickPoint, Size elementSize)
        {
            if(elementSize.Width>0&&elementSize.Height>0)
            {
                // The origin is the click as a fraction of the element, so a click at (150, 75) on
                // a 600×300 element gives (0.25, 0.25). ZoomIn leaves the offset unchanged.
                double originX = clickPoint.X/elementSize.Width;
                double originY = clickPoint.Y/elementSize.Height;
                RenderTransformOrigin=new Point(originX, originY);
            }
            else
            {
                RenderTransformOrigin=new Point(0.5, 0.5);
            }
            // Successive zooms give 1.5, 2.25, 3.375, 5.0625 and 7.59375; the next step, 11.39, is
            // capped at 10.
            double newScale = _currentScale*ZoomFactor;
            if(newScale>MaxZoom)
            {
                newScale=MaxZoom;
            }

            _scaleTransform.ScaleX=newScale;
            _scaleTransform.ScaleY=newScale;
            _currentScale=newScale;

            OnPropertyChanged(nameof(RenderTransform));
        }

        public void ZoomOut()
        {
            double newScale = _currentScale/ZoomFactor;
            if(newScale<MinZoom)
            {
                newScale=MinZoom;
            }

            // Going from 2.25 to 1.5 gives a ratio of 2/3, so an offset of 30 becomes 20. At scale
            // 1 the offset is cleared, because panning is blocked there and could not move it
            // back.
            double ratio = newScale/_currentScale;
            if(newScale==MinZoom)
            {
                _translateTransform.X=0;
                _translateTransform.Y=0;
            }
            else
            {
                _translateTransform.X*=ratio;
                _translateTransform.Y*=ratio;
            }
            // The mouse total follows, so the next drag goes on from the offset shown.
            _precalcTransform.X=_translateTransform.X;
            _precalcTransform.Y=_translateTransform.Y;

            _scaleTransform.ScaleX=newScale;
            _scaleTransform.ScaleY=newScale;
            _currentScale=newScale;

            OnPropertyChanged(nameof(RenderTransform));
        }
        public void PanWithKey(Key key)
        {
            if(_currentScale<=MinZoom)
                return;

            // W raises Y, which in WPF moves the content down, and X lowers it. Any other key
            // changes nothing but still raises RenderTransform.
            switch(key)
            {
                case Key.D:
                    _translateTransform.X+=PanStep;
                    break;
                case Key.A:
                    _translateTransform.X-=PanStep;
                    break;
                case Key.W:
                    _translateTransform.Y+=PanStep;
                    break;
                case Key.X:
                    _translateTransform.Y-=PanStep;
                    break;
            }
            _precalcTransform.X=_translateTransform.X;
            _precalcTransform.Y=_translateTransform.Y;

            OnPropertyChanged(nameof(RenderTransform));
        }

        public void Pan(Vector delta)
        {
            if(_currentScale<=MinZoom)
                return;

            // A PanFactor of 1 passes the mouse delta through unchanged.
            double moveX = delta.X*PanFactor;
            double moveY = delta.Y*PanFactor;

            // This total keeps every mouse delta, even past the limit. An axis whose total is
            // outside ±2000 keeps its last in-range offset until the total comes back inside.
            // Zooming out, key panning and a new image set the total to the offset they leave.
            _precalcTransform.X+=moveX;
            _precalcTransform.Y+=moveY;

            // The bounds are exclusive: with X at 1990 and a move of 20, the total reaches 2010
            // and X stays 1990.
            if(_precalcTransform.X<2000&&_precalcTransform.X>-2000)
               _translateTransform.X=_precalcTransform.X;

            if(_precalcTransform.Y<2000&&_precalcTransform.Y>-2000)
                _translateTransform.Y=_precalcTransform.Y;

            OnPropertyChanged(nameof(RenderTransform));
        }
    }
}
