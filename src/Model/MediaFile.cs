/*
 * One playlist entry: a file path with its display name, notes, type flags, optional video details
 * and the slides linked to it.
 */
using System.Collections.ObjectModel;
using System.IO;

namespace MiteZo.Model;

public class MediaFile
{
    public const int MaxNotesLength = 40;

    public string FileName => Path.GetFileName(FilePath);
    /// <summary>
    /// Each instance gets a fresh Guid, and the property has no setter.
    /// </summary>
    public Guid ID { get; } = Guid.NewGuid();
    public string FilePath { get; set; } = string.Empty;
    public string CustomName { get; set; } = string.Empty;
    /// <summary>
    /// The extension is lowercased, so Clip.MP4 gives .mp4.
    /// </summary>
    public string FileExtension => Path.GetExtension(FilePath).ToLowerInvariant();
    public MediaPlayerType PlayerType { get; set; }
    public MiteZoMediaType MediaType { get; set; }
    public ObservableCollection<Slide> AssociatedSlides { get; set; } = [];
    private string _notes = string.Empty;
    public string Notes
    {
        get => _notes;
        set
        {
            var v = (value ?? string.Empty).Trim();
            // Null becomes empty, the text is trimmed, and then it is cut to 40 characters.
            _notes = v.Length > MaxNotesLength ? v[..MaxNotesLength] : v;
        }
    }
    public bool IsEnabled { get; set; } = true;
    public long? BitRateBps { get; set; }
    public int? VideoWidth { get; set; }
    public int? VideoHeight { get; set; }
}
