/*
 * Per-user preferences read from and written to JSON, each property bound to a camelCase key by
 * JsonPropertyName. Initializers supply the defaults, so a key missing from the file leaves its
 * default in place. IsProgramViewVideoEnabled prefers the stored override and otherwise returns
 * its multiDisplay argument.
 */
using MiteZo.Services;
using System.Text.Json.Serialization;

namespace MiteZo.Model;

public class UserSettings
{
    [JsonPropertyName("autoQueue")]
    public bool AutoQueue { get; set; }

    [JsonPropertyName("autoPlay")]
    public bool AutoPlay { get; set; }

    [JsonPropertyName("loop")]
    public bool Loop { get; set; }

    [JsonPropertyName("shuffle")]
    public bool Shuffle { get; set; }

    [JsonPropertyName("licenseInvalidNoticeShown")]
    public bool LicenseInvalidNoticeShown { get; set; }

    /// <summary>
    /// Application window colour theme. Defaults to Dark.
    /// </summary>
    [JsonPropertyName("windowTheme")]
    public AppTheme WindowTheme { get; set; } = AppTheme.Dark;

    [JsonPropertyName("presentationDisplayDeviceName")]
    public string PresentationDisplayDeviceName { get; set; } = string.Empty;

    [JsonPropertyName("controlDisplayDeviceName")]
    public string ControlDisplayDeviceName { get; set; } = string.Empty;

    [JsonPropertyName("selectedAudioDevice")]
    public string SelectedAudioDevice { get; set; } = string.Empty;

    [JsonPropertyName("selectedBackgroundItem")]
    public string SelectedBackgroundItem { get; set; } = "Solid Color";

    /// <summary>
    /// The colour is ARGB hex text; the default is opaque black.
    /// </summary>
    [JsonPropertyName("backgroundColour")]
    public string BackgroundColour { get; set; } = "#FF000000";

    /// <summary>
    /// Each window gets its own WindowParameters, starting at 0,0 with a size of 854 by 480.
    /// </summary>
    [JsonPropertyName("mediaControlWindowParameters")]
    public WindowParameters MediaControlWindowParameters { get; set; } = new();

    [JsonPropertyName("presentationWindowParameters")]
    public WindowParameters PresentationWindowParameters { get; set; } = new();

    [JsonPropertyName("backgroundImagePath")]
    public string BackgroundImagePath { get; set; } = string.Empty;

    /// <summary>
    /// Stays 0 until a width is stored.
    /// </summary>
    [JsonPropertyName("presentationImageWidth")]
    public int PresentationImageWidth { get; set; }

    /// <summary>
    /// Starts at DateTime.MinValue, which is earlier than any real check time.
    /// </summary>
    [JsonPropertyName("lastUpdateCheck")]
    public DateTime LastUpdateCheckDate { get; set; } = DateTime.MinValue;

    [JsonPropertyName("slideDurationSeconds")]
    public double SlideDurationSeconds { get; set; } = 5.0;

    [JsonPropertyName("forceMovableWindow")]
    public bool ForceMovableWindow { get; set; } = false;

    /// <summary>
    /// Null means no override was chosen.
    /// </summary>
    [JsonPropertyName("programViewVideoOverride")]
    public bool? ProgramViewVideoOverride { get; set; }

    /// <summary>Legacy field; omitted when null.</summary>
    [JsonPropertyName("programViewVideoEnabled")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? LegacyProgramViewVideoEnabled { get; set; }

    /// <summary>
    /// For example, an override of null with multiDisplay true gives true, while an override of
    /// false gives false whatever multiDisplay is.
    /// </summary>
    public bool IsProgramViewVideoEnabled(bool multiDisplay) =>
        ProgramViewVideoOverride ?? multiDisplay;

    [JsonPropertyName("muteOtherAppsWhilePresenting")]
    public bool MuteOtherAppsWhilePresenting { get; set; }

    [JsonPropertyName("lockNextPreviousDuringPlayback")]
    public bool LockNextPreviousDuringPlayback { get; set; }

    [JsonPropertyName("licenseKey")]
    public string LicenseKey { get; set; } = string.Empty;

    [JsonPropertyName("licenseServerSyncPending")]
    public bool LicenseServerSyncPending { get; set; }
}
