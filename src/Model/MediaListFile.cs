/*
 * Holds the saved settings of a playlist file: version, path, slide timing, transition, playback
 * flags, and file names with notes. ClearToDefaults sets every field to the same value its
 * initializer gives, so a reset object matches a new one.
 */
using System.Collections.Generic;

namespace MiteZo.Model;

public class MediaListFile
{
    // Current schema: 1.0.1 — SlideDuration is serialized as total seconds (double).
    // Files written with 1.0.0 had SlideDuration serialized as a TimeSpan object ({"Ticks":...}).
    public const string ModelVersionNumber = "1.0.1";
    public const string LegacyV100VersionNumber = "1.0.0";

    public string MediaListFileVersionNumber { get; set; } = string.Empty;
    public string MediaListFilePath { get; set; } = string.Empty;
    /// <summary>
    /// No range check is made, so zero or negative values are kept.
    /// </summary>
    public double SlideDuration { get; set; } = 5.0;

    public enum TransitionName
    {
        /// <summary>
        /// Cut is the first member, so an unset TransitionType reads as Cut.
        /// </summary>
        Cut,
        Fade,
        Wipe,
        Push
    }
    public TransitionName TransitionType { get; set; }

    private int _transitionDurationInSeconds = 1;
    public int TransitionDurationInSeconds
    {
        get => _transitionDurationInSeconds;
        // Negative input becomes 0, e.g. -3 is stored as 0.
        set => _transitionDurationInSeconds = value >= 0 ? value : 0;
    }
    public bool Loop { get; set; }
    public bool Shuffle { get; set; }
    public bool AutoPlay { get; set; }
    public bool AutoQueue { get; set; }
    public List<string> MediaFilenameList { get; set; } = [];
    public List<string> MediaNotesList { get; set; } = [];

    public MediaListFile() { }

    public void ClearToDefaults()
    {
        MediaListFileVersionNumber = string.Empty;
        MediaListFilePath = string.Empty;
        SlideDuration = 5.0;
        TransitionType = TransitionName.Cut;
        TransitionDurationInSeconds = 1;
        Loop = false;
        Shuffle = false;
        AutoPlay = false;
        AutoQueue = false;
        MediaFilenameList.Clear();
        MediaNotesList.Clear();
    }
}
