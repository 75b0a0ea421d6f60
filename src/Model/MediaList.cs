/*
 * Holds the current playlist state: its list type, file settings, media entries and, for a .pptx,
 * its slides.
 */
using System.Collections.ObjectModel;

namespace MiteZo.Model;

public class MediaList
{
    public MediaListType Type { get; set; }
    public MediaListFile MediaListFileAttributes { get; set; } = new MediaListFile();
    public ObservableCollection<MediaFile> MediaFileList { get; set; } = [];
    // This list is used to hold the slides of a .pptx only.
    public ObservableCollection<Slide> AllSlidesList { get; set; } = [];

    public MediaList()
    {
        ClearToDefaults();
    }

    /// <summary>
    /// Empties the existing collections in place rather than replacing them, so anything holding
    /// those references sees the change.
    /// </summary>
    public void ClearToDefaults()
    {
        Type = MediaListType.None;
        MediaListFileAttributes.ClearToDefaults();
        MediaFileList.Clear();
        AllSlidesList.Clear();
    }
}
