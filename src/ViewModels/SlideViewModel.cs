using MiteZo.Model;
using System.ComponentModel;

namespace MiteZo.ViewModels
{
    /// <summary>
    /// ViewModel for a slide in the playlist preview panel.
    /// The PropertyChanged handler on Model is attached once at construction and
    /// detached on Dispose.
    /// </summary>
    public partial class SlideViewModel : ObservableObject, IDisposable
    {
        public Slide Model { get; }

        // Passthroughs so XAML bindings and the playlist selection logic can still
        // reach the underlying model by name without knowing the VM has a Model property.
        public string    ThumbnailFilePath     => Model.ThumbnailFilePath;
        public string    PresentationFilePath  => Model.PresentationFilePath;
        public int       SlideID               => Model.SlideID;
        public string    FilePath              => Model.FilePath;
        /// <summary>
        /// Plain property, so changing it raises no change notification.
        /// </summary>
        public string ParentFileName { get; set; } = string.Empty;
        [ObservableProperty]
        private bool isPlaying;

        [ObservableProperty]
        private bool isQueued;

        /// <summary>
        /// The model's event now holds a reference to this view model. Dispose must be called to
        /// detach it.
        /// </summary>
        public SlideViewModel(Slide model)
        {
            Model = model;
            Model.PropertyChanged += OnModelPropertyChanged;
        }

        public override string ToString()
        {
            // SlideID is zero-based and shown from 1. For example, FilePath "C:\a.pptx" with
            // SlideID 0 gives "a.pptx, slide 1". Playing takes precedence over queued.
            string file = string.IsNullOrEmpty(FilePath) ? ParentFileName : System.IO.Path.GetFileName(FilePath);
            string location = string.IsNullOrEmpty(file)
                ? $"Slide {SlideID + 1}"
                : $"{file}, slide {SlideID + 1}";
            if (IsPlaying) return $"{location}, playing";
            if (IsQueued) return $"{location}, queued";
            return location;
        }

        private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only these four model properties are relayed. Changes to any others are not raised
            // on this view model.
            switch (e.PropertyName)
            {
                case nameof(Slide.ThumbnailFilePath):    OnPropertyChanged(nameof(ThumbnailFilePath));    break;
                case nameof(Slide.PresentationFilePath): OnPropertyChanged(nameof(PresentationFilePath)); break;
                case nameof(Slide.SlideID):              OnPropertyChanged(nameof(SlideID));              break;
                case nameof(Slide.FilePath):             OnPropertyChanged(nameof(FilePath));             break;
            }
        }

        private bool _disposed = false;
        public void Dispose()
        {
            GC.SuppressFinalize(this);

            // Calling Dispose again does nothing.
            if (_disposed) return;

            _disposed = true;
            Model.PropertyChanged -= OnModelPropertyChanged;
        }
    }
}
