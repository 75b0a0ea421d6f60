/*
 * Reads playlist files written with schema 1.0.0 and converts them to the current MediaListFile.
 * SlideDuration is kept as a raw JsonElement because the older files stored a TimeSpan object, and
 * ReadSlideDurationSeconds turns any known shape into seconds. ToCurrentVersion stamps the result
 * with the current version number. MediaNotesList has no counterpart here, so in the converted
 * object it starts empty.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiteZo.Model;

/// <summary>
/// Represents a MediaListFile as written with schema 1.0.0.
/// </summary>
internal sealed class MediaListFileV100
{
    public string MediaListFileVersionNumber { get; set; } = string.Empty;
    public string MediaListFilePath { get; set; } = string.Empty;

    // Stored as an object ({"Ticks":50000000,"Days":0,...}) in 1.0.0 files.
    public JsonElement SlideDuration { get; set; }

    /// <summary>
    /// The transition is read by name, e.g. "Fade".
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public MediaListFile.TransitionName TransitionType { get; set; }

    public int TransitionDurationInSeconds { get; set; } = 1;
    public bool Loop { get; set; }
    public bool Shuffle { get; set; }
    public bool AutoPlay { get; set; }
    public bool AutoQueue { get; set; }
    public List<string> MediaFilenameList { get; set; } = [];

    /// <summary>Converts to the current schema, preserving any user-chosen values present in the file.</summary>
    public MediaListFile ToCurrentVersion() => new()
    {
        MediaListFileVersionNumber = MediaListFile.ModelVersionNumber,
        MediaListFilePath = MediaListFilePath,
        SlideDuration = ReadSlideDurationSeconds(),
        TransitionType = TransitionType,
        TransitionDurationInSeconds = TransitionDurationInSeconds,
        Loop = Loop,
        Shuffle = Shuffle,
        AutoPlay = AutoPlay,
        AutoQueue = AutoQueue,
        MediaFilenameList = MediaFilenameList ?? [],
    };

    /// <summary>
    /// Accepts {"TotalSeconds":x} first, then {"Ticks":n}, then a bare number; a zero, negative,
    /// missing or unreadable value gives 5 seconds. For example, Ticks 50000000 divided by
    /// 10,000,000 gives 5.0, and Ticks 0 gives the 5.0 default too.
    /// </summary>
    private double ReadSlideDurationSeconds()
    {
        const double defaultSeconds = 5.0;

        if (SlideDuration.ValueKind == JsonValueKind.Object)
        {
            // {"TotalSeconds":5}
            if (SlideDuration.TryGetProperty("TotalSeconds", out var ts) && ts.TryGetDouble(out var secs))
                return secs > 0 ? secs : defaultSeconds;

            // {"Ticks":50000000,...}
            if (SlideDuration.TryGetProperty("Ticks", out var ticks) && ticks.TryGetInt64(out var t))
            {
                const double ticksPerSecond = 10_000_000.0;
                var seconds = t / ticksPerSecond;
                return seconds > 0 ? seconds : defaultSeconds;
            }
        }
        else if (SlideDuration.ValueKind == JsonValueKind.Number)
        {
            // A raw number of seconds
            if (SlideDuration.TryGetDouble(out var numeric))
                return numeric > 0 ? numeric : defaultSeconds;
        }

        // This line is also reached when the property was absent, because an unset JsonElement has
        // kind Undefined.
        return defaultSeconds;
    }
}
