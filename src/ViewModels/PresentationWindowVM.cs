/*
 * View model for a presentation window that shows either a video player or an image slide viewer.
 * The constructor registers for messenger messages that switch visibility, supply images and set
 * the background colour, and routes images to the image viewer service. It mirrors the service's
 * image, transform and cursor state into bindable properties by listening to their change events.
 * Mouse and keyboard input from the view becomes zoom and pan calls on the image viewer service,
 * while keys it does not handle and size requests go back out as messages. Dispose undoes the
 * constructor's subscriptions and registrations and disposes the cursor service.
 */
using System;
using MiteZo.Model;
using MiteZo.Services;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using LibVLCSharp.Shared;
using Microsoft.Extensions.Logging;

namespace MiteZo.ViewModels
{
    // PresentationWindowVM.cs
    public partial class PresentationWindowVM : ObservableObject, IDisposable
    {
        private readonly IMessenger _messenger;
        private readonly IMediaPlayerService _mediaPlayerService;
        private readonly IImageViewerService _imageViewerService;
        private readonly ICursorAutoHideService _cursorService;
        private readonly ILogger<PresentationWindowVM> _logger;

        /// <summary>
        /// Guards Dispose so that a second call returns at once instead of detaching handlers and
        /// disposing the cursor service again.
        /// </summary>
        private  bool _disposed = false;

        [ObservableProperty]
        private Visibility presentationVideoPlayerVisibility;
        /// <summary>
        /// Backing field for a hand-written property, so the constructor can set it directly
        /// without raising PropertyChanged.
        /// </summary>
        private BitmapSource? imageSource;

        public BitmapSource? ImageSource
        {
            get => imageSource;
            set => SetProperty(ref imageSource, value);
        }

        /// <summary>
        /// Directly expose the service's RenderTransform and RenderTransformOrigin
        /// </summary>
        public Transform RenderTransform => _imageViewerService.RenderTransform;
        /// <summary>
        /// Neither property stores a value, so bound views refresh only because
        /// OnImageViewerServicePropertyChanged re-raises the service's notifications under these
        /// names.
        /// </summary>
        public Point RenderTransformOrigin => _imageViewerService.RenderTransformOrigin;

       /// <summary>
       /// Exposes the MediaPlayer from the service
       /// </summary>
        public LibVLCSharp.Shared.MediaPlayer MediaPlayer => _mediaPlayerService.MediaPlayer;

        /// <summary>
        /// Both cursor properties are copies of the cursor service's state, seeded in the
        /// constructor and kept current by OnCursorServicePropertyChanged.
        /// </summary>
        [ObservableProperty] private Cursor _currentCursor = Cursors.Arrow;
        [ObservableProperty] private bool isPointerActive = true;

        [ObservableProperty]
        private Visibility presentationSlideViewerVisibility = Visibility.Hidden;

        [ObservableProperty]
        private Brush backgroundColour = new SolidColorBrush(Colors.Black);

        // Constructor
        public PresentationWindowVM(IMessenger messenger,
                                    IMediaPlayerService mediaPlayerService,
                                    IImageViewerService imageViewerService,
                                    ICursorAutoHideService cursorAutoHideService,
                                    ILogger<PresentationWindowVM> logger)
        {
            // Dependency injection
            _messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
            _mediaPlayerService = mediaPlayerService ?? throw new ArgumentNullException(nameof(mediaPlayerService));
            _imageViewerService = imageViewerService ?? throw new ArgumentNullException(nameof(imageViewerService));

            //register messages 
            _messenger.Register<SetMediaPlayerVisibilityMessage>(this, (r, m) =>
            {
                this.SetMediaPlayerVisibility(m.Visibility);
            });

            _messenger.Register<SetSlideViewerVisibilityMessage>(this, (r, m) =>
            {
                this.SetSlideViewerVisibility(m.Visibility);
            });

            // Null images are dropped here, so this message cannot clear the viewer; clearing
            // happens only when the slide viewer is hidden.
            _messenger.Register<UpdateImageMessage>(this, (r, m) => 
            {
                if (m.Image != null)
                {
                    this.SendImageToViewer(m.Image);
                }
            });

            _messenger.Register<SetBackgroundColourMessage>(this, (r, m) =>
            {
                if (m.Colour != null)
                {
                    this.SetBackgroundColour(m.Colour);
                }
            });

            // Seeds the field from the service before subscribing, so an image the service already
            // holds is shown without waiting for the next change event.
            this.imageSource = _imageViewerService.ImageSource;
            _imageViewerService.ImageSourceChanged += OnImageSourceChanged;
            _imageViewerService.PropertyChanged += OnImageViewerServicePropertyChanged;

            _cursorService = cursorAutoHideService;
            _logger = logger;

            _cursorService.PropertyChanged += OnCursorServicePropertyChanged;
            // Copied after the subscription so the initial values match the service even if they
            // changed before this point.
            IsPointerActive = _cursorService.IsPointerActive;
            CurrentCursor = _cursorService.CurrentCursor;
        }

        private void OnCursorServicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these two property names are mirrored; notifications for any other property are
            // ignored.
            if (e.PropertyName == nameof(ICursorAutoHideService.IsPointerActive))
            {
                IsPointerActive = _cursorService.IsPointerActive;
            }
            else if (e.PropertyName == nameof(ICursorAutoHideService.CurrentCursor))
            {
                CurrentCursor = _cursorService.CurrentCursor;
            }
        }

        private void OnImageViewerServicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IImageViewerService.RenderTransformOrigin))
            {
                OnPropertyChanged(nameof(RenderTransformOrigin));
            }
            else if (e.PropertyName == nameof(IImageViewerService.RenderTransform))
            {
                OnPropertyChanged(nameof(RenderTransform));
            }
        }

        // Lets the cursor service react when the mouse leaves the window
        public void HandleMouseLeave()
        {
            _cursorService.OnMouseLeave();
        }

        /// <summary>
        /// The toolkit generates a PresentationSizePressedCommand for binding, which only
        /// broadcasts a size request for another recipient to act on.
        /// </summary>
        [RelayCommand]
        public void PresentationSizePressed()
        {
            _messenger.Send(new PresentationSizeRequest());
        }

        /// <summary>
        /// Generates HandleMouseMoveCommand, letting the view route every mouse move to the cursor
        /// service so it can show the pointer and restart its hide logic.
        /// </summary>
        [RelayCommand]
        private void HandleMouseMove()
        {
            _cursorService.OnMouseMove(); // Handle cursor logic
        }


        private void OnImageSourceChanged(object? sender, BitmapSource newimage)
        {
            // A null image from the service is ignored, so this handler never blanks the view;
            // SetSlideViewerVisibility clears ImageSource itself.
            if (newimage != null)
            {
                this.ImageSource = newimage;
            }
        }

        private void SetMediaPlayerVisibility(bool visibility)
        {
            if (visibility)
            {
                PresentationVideoPlayerVisibility = Visibility.Visible;
            }
            else
            {
                // Hidden rather than Collapsed keeps the element's layout space reserved while it
                // is invisible.
                PresentationVideoPlayerVisibility = Visibility.Hidden;
            }
        }

        private void SetSlideViewerVisibility(bool visibility)
        {
            if (visibility)
            {
                this.PresentationSlideViewerVisibility = Visibility.Visible;
            }
            else
            {
                this.PresentationSlideViewerVisibility = Visibility.Hidden;
                // The service is cleared first, then the local copy directly, because
                // OnImageSourceChanged ignores the null the service would report.
                _imageViewerService.UpdateImage(null);
                this.ImageSource = null;
            }
        } 

        // Zoom with mouse wheel
       
        public void ZoomWithMouseWheel(Point mousePosition, Size elementSize, int wheelDelta)
        {
            // The wheel delta's sign picks the action: a positive value such as 120 zooms in
            // around the mouse position, a negative one zooms out without a position, and zero
            // does nothing.
            if (wheelDelta > 0)
            {
                _imageViewerService.ZoomIn(mousePosition, elementSize);
            }
            else if (wheelDelta < 0)
            {
                _imageViewerService.ZoomOut();
            }
        }

        //Pan with mouse drag
        public void PanWithMouseDrag(Vector delta)
        {
            _imageViewerService.Pan(delta);
        }

        //Pan with keyboard command
        public void PanWithKey(Key key)
        {
            _imageViewerService.PanWithKey(key);
        }
        //Zoom in  using mouse position relative of image
        public void ZoomInWithKey(Point mousePoint, Size elementSize)
        {
            // Zoom is anchored at the given point within an element of the given size, the same
            // call the mouse wheel uses.
            _imageViewerService.ZoomIn(mousePoint, elementSize);
        }
        //Zoom out with keyboard command
        public void ZoomOutWithKey()
        {
            _imageViewerService.ZoomOut();
        }
       // Send an image to the service where it will be transformed and displayed in the viewer
        public void SendImageToViewer(BitmapSource image)
        {
            _imageViewerService.UpdateImage(image);
        }
        //Set viewer background
        private void SetBackgroundColour(Brush colour)
        {
            // The brush arrives already checked for null by the message handler.
            this.BackgroundColour = colour;
        }
        // Handle for Keyboard input
        public void HandleKeyboardCommand(Key inputKey, Point mousePosition, Size imageSize)
        {
            // Only eight keys are handled locally; any other key, for example Key.Space, is
            // forwarded as a KeyStrokeMessage so other recipients can react to it.
            switch (inputKey)
            {
                // These four letter keys are passed through unchanged, and the service decides the
                // pan direction for each.
                case Key.A or Key.D or Key.W or Key.X:
                    PanWithKey(inputKey);
                    break;
                // Both the numeric keypad plus key and the main keyboard plus key zoom in at the
                // supplied mouse position.
                case Key.Add or Key.OemPlus:
                    ZoomInWithKey(mousePosition, imageSize);
                    break;
                case Key.Subtract or Key.OemMinus:
                    ZoomOutWithKey();
                    break;
                default:
                    _messenger.Send(new KeyStrokeMessage(inputKey));
                    break;
            }
        }

        // Dispose method
        public void Dispose()
        {
            // Makes Dispose safe to call more than once.
            if (_disposed) return;

            // 1. Detach event handlers 
            _cursorService.PropertyChanged -= OnCursorServicePropertyChanged;
            // The cursor service is disposed only after this view model's handler is detached, so
            // its final notifications cannot reach here.
            _cursorService.Dispose();
            _imageViewerService.ImageSourceChanged -= OnImageSourceChanged;
            _imageViewerService.PropertyChanged -= OnImageViewerServicePropertyChanged;

            // 2. Unregister from messenger
            _messenger.UnregisterAll(this);

            _disposed = true;

            GC.SuppressFinalize(this);
        }
    }
}
