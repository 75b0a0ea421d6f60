/*
 * One slide with its display settings and file paths. Only ThumbnailFilePath and
 * PresentationFilePath raise PropertyChanged, through SetField; the other properties change
 * without notice.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiteZo.Model;

public class Slide: INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private int _slideID;
    private void SetField<T>(ref T field, T value, string propertyName)
    {
        // Skips the event when the value is equal, and object Equals also covers null on either
        // side.
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    public Guid ParentID { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string FilePath { get; set; } = string.Empty;
    public string CustomName { get; set; } = string.Empty;
    public int SlideID
    {
        get => _slideID;
        // Negative IDs are stored as 0.
        set => _slideID = value >= 0 ? value : 0;
    }
    private int _slideDisplayTime = 3;
    public SlideRotation RotationAngle { get; set; }
    public int SlideDisplayTime
    {
        get => _slideDisplayTime;
        // The value is clamped to 1..300, e.g. 0 becomes 1 and 500 becomes 300; the default is 3.
        set => _slideDisplayTime = Math.Clamp(value, 1, 300);
    }
    public string SlideNotes { get; set; } = string.Empty;
    private string _thumbnailFilePath = string.Empty;
    public string ThumbnailFilePath
    {
        get => _thumbnailFilePath;
        set => SetField(ref _thumbnailFilePath, value, nameof(ThumbnailFilePath));
    }
    private string _presentationFilePath = string.Empty;
    public string PresentationFilePath
    {
        get => _presentationFilePath;
        set => SetField(ref _presentationFilePath, value, nameof(PresentationFilePath));
    }
    public long DurationMs { get; set; }
}
