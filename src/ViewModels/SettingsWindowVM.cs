/*
 * Backs the settings window. The constructor reads saved values from ISettingsService.USettings
 * into observable properties. After that, each property change runs its generated On...Changed
 * callback, which passes the value to ISettingsApplyService to apply and save. The _isInitializing
 * flag is raised around the loads whose callbacks check it, so restoring those values does not
 * apply them again; the other properties set during construction do run their apply callbacks. A
 * subscription to IWindowService.PropertyChanged keeps IsLiveLocked in step with the live
 * presentation, and ShowHelp fills the help pane from the static HelpTopics table.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using MiteZo.Model;
using MiteZo.Services;

namespace MiteZo.ViewModels
{
    public partial class SettingsWindowVM : ObservableObject
    {
        /// <summary>
        /// Supplied once by the constructor and never reassigned.
        /// </summary>
        private readonly ISettingsService _settingsService;
        private readonly IMessageBoxService _messageBoxService;
        private readonly IDialogService _dialogService;
        private readonly IMessenger _messenger;
        private readonly ISettingsApplyService _settingsApplyService;
        private readonly IWindowService _windowService;

        // True while a live presentation is on; the settings that can't be changed
        // mid-presentation (screens, View Mode, Audio Device and Program View) are
        // locked. Tracked live through PropertyChanged on
        // IWindowService.PresentationWindowIsLive; the ctor and RefreshLiveLock
        // re-read it.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsLiveUnlocked))]
        private bool isLiveLocked;

        /// <summary>
        /// Computed from IsLiveLocked rather than stored; the NotifyPropertyChangedFor attribute on
        /// isLiveLocked raises its change notice, so bindings on both properties move together.
        /// </summary>
        public bool IsLiveUnlocked => !IsLiveLocked;

        /// <summary>
        /// Runs for every property change on the window service, so it first ignores all but
        /// PresentationWindowIsLive. It reads the current value from the service, not from the
        /// event args. When called off the UI thread it queues the update with BeginInvoke, so
        /// IsLiveLocked only changes on the dispatcher thread.
        /// </summary>
        private void OnWindowServicePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IWindowService.PresentationWindowIsLive))
            {
                return;
            }
            // When Application.Current is null there is no dispatcher, and the value is set
            // directly on the calling thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // PropertyChanged can fire off the UI thread.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => IsLiveLocked = _windowService.PresentationWindowIsLive);
                return;
            }
            IsLiveLocked = _windowService.PresentationWindowIsLive;
        }

        /// <summary>
        /// Raised only around loads from saved settings. The image width, Program View and three
        /// toggle callbacks return early while it is true, so restoring a saved value does not
        /// apply it again. Each raise is paired with a finally that lowers it, so an exception
        /// during a load cannot leave those callbacks disabled.
        /// </summary>
        private bool _isInitializing;

        /// <summary>
        /// Shows a fixed information box and does not check IsLiveLocked itself, so callers decide
        /// when it is shown.
        /// </summary>
        public void ShowLiveLockedMessage() =>
            _messageBoxService.Show(
                "This setting can't be changed while a presentation is live.\n\n" +
                "To change it, turn the live presentation off (click the LIVE button in the main window), then try again.",
                "MiteZo",
                Model.MessageButtons.Ok, Model.MessageIcon.Information);

        /// <summary>
        /// Re-reads the live state synchronously on the calling thread, without the dispatcher
        /// check that the event handler makes.
        /// </summary>
        public void RefreshLiveLock() =>
            IsLiveLocked = _windowService.PresentationWindowIsLive;

        /// <summary>
        /// Filled by InitializeDisplaySettings from ISettingsService.GetAllDisplayNames; both
        /// screen selections pick from this list.
        /// </summary>
        [ObservableProperty]
        private System.Collections.Generic.List<string> displayNameList = new();

        /// <summary>
        /// Setting this runs OnSelectedPresentationDisplayNameChanged, which has no _isInitializing
        /// guard, so the name chosen during construction is also applied.
        /// </summary>
        [ObservableProperty]
        private string selectedPresentationDisplayName = "";

        /// <summary>
        /// Each entry after the first is parsed by taking the text before 'x' as a pixel width, so
        /// entries must keep the WIDTHxHEIGHT form; the constructor maps a saved width back to an
        /// entry this way.
        /// </summary>
        [ObservableProperty]
        private System.Collections.Generic.List<string> presentationImageWidthList = new()
        {
            "Match Display", "1280x720", "1920x1080", "2560x1440", "3840x2160", "7680x4320"
        };

        [ObservableProperty]
        private string selectedPresentationImageWidth = "Match Display";

        [ObservableProperty]
        private string selectedControlDisplayName = "";

        // Audio output devices.
        // Populated from ISettingsService.AudioDevices after loading settings.
        [ObservableProperty]
        private ObservableCollection<AudioDeviceItem> _audioDevices = new();

        /// <summary>
        /// Null when AudioDevices is empty; otherwise the constructor picks the saved device or the
        /// first one.
        /// </summary>
        [ObservableProperty]
        private AudioDeviceItem? _selectedAudioDevice;

        // Theme selection: the names of Services.AppTheme. The dropdown rows are
        // plain enum names, handed to ISettingsApplyService.ApplyWindowTheme.
        [ObservableProperty]
        private string selectedWindowTheme = string.Empty;

        /// <summary>
        /// The constructor assigns this through the field, so no change notice is raised; bindings
        /// read the list when they attach.
        /// </summary>
        [ObservableProperty]
        private System.Collections.Generic.List<string> windowThemeList = new();

        /// <summary>
        /// Setting it, including from saved settings in the constructor, calls
        /// ApplyBackgroundColour.
        /// </summary>
        [ObservableProperty]
        private string backgroundColour = string.Empty;

        [ObservableProperty]
        private string backgroundImagePath = string.Empty;

        // Thumbnail of the chosen background image, for the settings panel.
        // Loaded asynchronously when BackgroundImagePath changes; null
        // when there is no image.
        [ObservableProperty]
        private ImageSource? backgroundThumbnail;

        [ObservableProperty]
        private System.Collections.Generic.List<string> backgroundImageOptions = new()
        {
            "Solid Color",
            "Image File"
        };

        [ObservableProperty]
        private string selectedBackgroundItem = "Solid Color";

        /// <summary>
        /// Position of SelectedBackgroundItem in BackgroundImageOptions: 0 for Solid Color, 1 for
        /// Image File, and -1 if the saved item matches neither.
        /// </summary>
        [ObservableProperty]
        private int selectedBackgroundImageIndex;

        /// <summary>
        /// These two visibilities are set together from the pair that ApplyBackgroundItem returns.
        /// Until that runs, the image panel is Collapsed and the solid colour panel holds the enum
        /// default, Visible.
        /// </summary>
        [ObservableProperty]
        private System.Windows.Visibility imageBackgroundVisibility = System.Windows.Visibility.Collapsed;

        [ObservableProperty]
        private System.Windows.Visibility solidColourBackgroundVisibility;

        /// <summary>
        /// Fetches the thumbnail through the window service and applies it only if
        /// BackgroundImagePath still equals the path the load started for. It is called
        /// fire-and-forget, so every exception is caught here. Example: choosing a.jpg and then
        /// b.jpg quickly starts two loads; if a.jpg finishes last, its result is dropped because
        /// the path is now b.jpg.
        /// </summary>
        private async Task LoadBackgroundThumbnailAsync(string? path)
        {
            try
            {
                var thumb = await _windowService.GetBackgroundImageAsync(path);
                // Only apply if the path hasn't changed meanwhile (a quick second
                // selection should not have its result overwritten by a slower
                // earlier load).
                if (path == BackgroundImagePath)
                {
                    BackgroundThumbnail = thumb;
                }
            }
            catch (Exception)
            {
                // If the load fails, clear the thumbnail, but only if this was
                // still for the active path.
                if (path == BackgroundImagePath)
                {
                    BackgroundThumbnail = null;
                }
            }
        }

        // Which video is played in the Program pane is a choice of three: follow
        // the screens automatically, always, or never.
        public enum ProgramViewVideoChoice { Automatic, AlwaysOn, AlwaysOff }

        /// <summary>
        /// Single source for the Program View choice. The three bool properties below are views of
        /// it, and NotifyPropertyChangedFor refreshes each of them when it changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ProgramViewAutomatic))]
        [NotifyPropertyChangedFor(nameof(ProgramViewAlwaysOn))]
        [NotifyPropertyChangedFor(nameof(ProgramViewAlwaysOff))]
        private ProgramViewVideoChoice programViewVideoMode;

        /// <summary>
        /// Radio-button style: the getter compares with the mode, and the setter acts only on true.
        /// When a binding clears the previous option with false, nothing changes; the mode is set
        /// once, by the option being checked.
        /// </summary>
        public bool ProgramViewAutomatic
        {
            get => ProgramViewVideoMode == ProgramViewVideoChoice.Automatic;
            set { if (value) ProgramViewVideoMode = ProgramViewVideoChoice.Automatic; }
        }

        public bool ProgramViewAlwaysOn
        {
            get => ProgramViewVideoMode == ProgramViewVideoChoice.AlwaysOn;
            set { if (value) ProgramViewVideoMode = ProgramViewVideoChoice.AlwaysOn; }
        }

        public bool ProgramViewAlwaysOff
        {
            get => ProgramViewVideoMode == ProgramViewVideoChoice.AlwaysOff;
            set { if (value) ProgramViewVideoMode = ProgramViewVideoChoice.AlwaysOff; }
        }

        [ObservableProperty]
        private bool forceMovableWindow;

        [ObservableProperty]
        private bool muteOtherAppsWhilePresenting;

        [ObservableProperty]
        private bool lockNextPreviousDuringPlayback;

        /// <summary>
        /// Starts on the introduction; ShowHelp returns to it when no known topic is given.
        /// </summary>
        [ObservableProperty]
        private string settingsHelpTitle = HelpIntroTitle;

        [ObservableProperty]
        private string settingsHelpText = HelpIntroText;

        private const string HelpIntroTitle = "Settings";
        private const string HelpIntroText =
            "Point to a setting, or move to it with Tab, to see what it does.\n\n" +
            "Every change is saved straight away.\n\n" +
            "Locked while live:\n" +
            "While a presentation is live, the settings marked with a lock (the screens, View Mode, " +
            "Audio Device and Program View) can't be changed. Turn the live presentation off to change " +
            "them. All other settings can be changed at any time.";

        // Keyed by focus-scope name; the tuple is (title, text).
        internal static readonly IReadOnlyDictionary<string, (string Title, string Text)> HelpTopics =
            new Dictionary<string, (string, string)>
            {
                // Keys must match the names passed to ShowHelp; a name with no entry here falls
                // back to the introduction text.
                ["UsePresentation"] = ("Use for Presentation",
                    "Select the screen that shows the Presentation Window (what the audience sees). " +
                    "If you only have one screen, both the Presentation Window and the Media Control Window use it.\n\n" +
                    "Used in Presenter Mode (see View Mode)."),
                ["UseMediaControl"] = ("Use for Media Control",
                    "Select the screen that shows the Media Control Window (the window you operate MiteZo from)."),
                ["IdentifyScreens"] = ("Identify Screens",
                    "Displays a small window on each connected screen so you can identify each screen when " +
                    "choosing \"Use for Presentation\" and \"Use for Media Control\"."),
                ["ViewMode"] = ("View Mode",
                    "Controls how the Presentation Window is shown. The current mode is displayed at the top of the main window.\n\n" +
                    "• Automatic (default): with two or more screens, the Presentation Window fills a screen of its own and stays " +
                    "fixed there (Presenter Mode). With only one screen, it is a window you can move and resize (Movable Window mode). " +
                    "It switches by itself when screens are connected or disconnected.\n\n" +
                    "• Resizable and movable Presentation Window: the Presentation Window is always a normal window that you can drag " +
                    "to any screen, resize or maximize, even when several screens are connected (Movable Window mode)."),
                ["PresentationImage"] = ("Presentation Image",
                    "Choose the resolution at which pictures and slides are prepared for the presentation screen.\n\n" +
                    "\"Match Display\" (the default) uses the resolution of the presentation screen. Select a fixed resolution " +
                    "(for example 1920x1080) to override this."),
                ["Background"] = ("Background",
                    "What the presentation screen shows when nothing is playing.\n\n" +
                    "• Solid Color: pick a colour with the colour picker.\n" +
                    "• Image File: browse for a picture (JPG, PNG, BMP and other picture formats).\n\n" +
                    "If you change the background while media is playing, the new background appears when playback stops."),
                ["AudioDevice"] = ("Audio Device",
                    "Select the speakers or audio output used for video and audio. If the saved device is not connected, the Windows default is used."),
                ["OtherAppsSound"] = ("Other Apps' Sound",
                    "Choose \"Mute other applications\" to silence all other programs and Windows sounds while MiteZo is playing audio or video; " +
                    "they are restored when playback stops.\n\nOnly programs playing to the same audio device are affected, and anything you had already muted stays muted. " +
                    "You can change this at any time, even while presenting; it takes effect within a couple of seconds."),
                ["ProgramView"] = ("Program View",
                    "Choose whether video is also played in the Program pane of the Media Control Window, so you can see the " +
                    "live video even when the presentation screen is not in view. When video is not played, the Program pane " +
                    "shows a still picture instead.\n\n" +
                    "• Automatic (default): plays the video when two or more screens are available, and shows the still picture " +
                    "when there is only one screen (where the presentation is already visible). It switches by itself as screens " +
                    "are connected or disconnected.\n" +
                    "• Always: plays the video in the Program pane regardless of the number of screens.\n" +
                    "• Never: always shows the still picture.\n\n" +
                    "Playing the video twice uses more processor power, so if you experience stuttering, choose Never."),
                ["NextPreviousLockout"] = ("Next/Previous Lockout",
                    "Off by default. Choose \"Lock out\" to avoid interrupting a song or video from an accidental arrow-key " +
                    "press or click.\n\n" +
                    "While audio or video is playing or paused, Next and Previous (buttons, keyboard and the presentation " +
                    "control bar) ask \"Do you really want to advance the media?\" before doing anything. When playback is " +
                    "stopped or finishes, they work normally again by themselves."),
                ["WindowTheme"] = ("Window Theme",
                    "Choose Dark, Light, or System (follow the Windows setting). The change applies straight away.\n\n" +
                    "When a Windows contrast theme is on, MiteZo uses its colours instead, and this setting applies " +
                    "again when it is turned off."),
            };

        /// <summary>
        /// Looks the topic up in HelpTopics and copies its title and text into the bound
        /// properties. A null topic, or one with no entry, restores the introduction.
        /// </summary>
        public void ShowHelp(string? topic)
        {
            if (topic != null && HelpTopics.TryGetValue(topic, out var info))
            {
                SettingsHelpTitle = info.Title;
                SettingsHelpText = info.Text;
            }
            else
            {
                SettingsHelpTitle = HelpIntroTitle;
                SettingsHelpText = HelpIntroText;
            }
        }

        /// <summary>
        /// Reads saved values in sequence: live lock and subscription, display names, background
        /// values, saved theme, audio device, image width, Program View and the three toggles.
        /// Setting BackgroundImagePath starts a thumbnail load. The display, background colour and
        /// audio setters run their unguarded apply callbacks during construction.
        /// </summary>
        public SettingsWindowVM(
            ISettingsService settingsService,
            IMessageBoxService messageBoxService,
            IDialogService dialogService,
            IMessenger messenger,
            ISettingsApplyService settingsApplyService,
            IWindowService windowService)
        {
            _settingsService = settingsService;
            _messageBoxService = messageBoxService;
            _dialogService = dialogService;
            _messenger = messenger;
            _settingsApplyService = settingsApplyService;
            _windowService = windowService;
            // Read before subscribing, so the lock starts correct even if no change event ever
            // fires.
            IsLiveLocked = _windowService.PresentationWindowIsLive;
            _windowService.PropertyChanged += OnWindowServicePropertyChanged;

            // Fill the theme list (the enum names).
            windowThemeList = System.Enum.GetNames<Services.AppTheme>().ToList();

            InitializeDisplaySettings();
            BackgroundImagePath = _settingsService.USettings.BackgroundImagePath;
            BackgroundColour = _settingsService.USettings.BackgroundColour;
            // Runs OnSelectedBackgroundItemChanged, which sets the two panel visibilities, but
            // only when the saved item differs from the default "Solid Color"; an equal value
            // raises no change.
            SelectedBackgroundItem = _settingsService.USettings.SelectedBackgroundItem;
            SelectedBackgroundImageIndex = BackgroundImageOptions.IndexOf(SelectedBackgroundItem);
            // Written to the field, not the property, so OnSelectedWindowThemeChanged does not run
            // and the saved theme is shown without ApplyWindowTheme being called.
            selectedWindowTheme = _settingsService.USettings.WindowTheme.ToString();

            // Populate the audio device list and match the saved selection
            // by description.
            foreach (var device in _settingsService.AudioDevices)
            {
                AudioDevices.Add(device);
            }
            string savedAudioName = _settingsService.USettings.SelectedAudioDevice;
            // Matched by exact Description text; for example, a saved "Speakers" selects the first
            // device whose Description is "Speakers". Unlike the guarded loads below, this setter
            // runs ApplyAudioDevice.
            SelectedAudioDevice = AudioDevices.FirstOrDefault(d => d.Description == savedAudioName);

            if (SelectedAudioDevice == null)
            {
                SelectedAudioDevice = AudioDevices.FirstOrDefault();
            }

            // A saved width of 0 means "Match Display".
            _isInitializing = true;
            try
            {
                int savedWidth = _settingsService.USettings.PresentationImageWidth;
                // Example: a saved 1920 skips "Match Display", parses "1280x720" to 1280 with no
                // match, then "1920x1080" to 1920 and selects it. A saved 1000 matches no entry
                // and falls back to "Match Display".
                SelectedPresentationImageWidth = savedWidth != 0
                    ? PresentationImageWidthList.FirstOrDefault(entry => entry != "Match Display"
                        && int.TryParse(entry.Split('x')[0], out int width) && width == savedWidth) ?? "Match Display"
                    : "Match Display";
            }
            finally
            {
                _isInitializing = false;
            }

            // Called outside any try block because it raises and lowers _isInitializing itself.
            RefreshProgramViewVideo();

            // While the flag is up, OnForceMovableWindowChanged skips ApplyViewMode, so restoring
            // the saved View Mode does not apply it again.
            _isInitializing = true;
            try
            {
                ForceMovableWindow = _settingsService.USettings.ForceMovableWindow;
            }
            finally
            {
                _isInitializing = false;
            }

            _isInitializing = true;
            try
            {
                MuteOtherAppsWhilePresenting = _settingsService.USettings.MuteOtherAppsWhilePresenting;
            }
            finally
            {
                _isInitializing = false;
            }

            _isInitializing = true;
            try
            {
                LockNextPreviousDuringPlayback = _settingsService.USettings.LockNextPreviousDuringPlayback;
            }
            finally
            {
                _isInitializing = false;
            }
        }

        [RelayCommand]
        public async Task IdentifyScreens()
        {
            await _settingsService.IdentifyScreens();
        }

        [RelayCommand]
        public async Task SelectBackgroundImage()
        {
            // Turns each photo extension into a wildcard pattern and joins them with semicolons,
            // the form a file dialog filter takes after its '|' separator.
            string extensions = string.Join(";", MediaExtensions.Photo.Select(e => "*" + e));
            var result = await _dialogService.OpenSingleFileDialog(
                "Select Background Image",
                $"Image Files|{extensions}",
                "jpg");

            // A cancelled dialog, or one that returns no file, leaves the current image and
            // settings untouched.
            if (result.Success && result.Data != null)
            {
                // Setting the property starts a thumbnail load through
                // OnBackgroundImagePathChanged. The path is copied into USettings before the
                // message, so it is already there when SetPresentationBackground is sent.
                BackgroundImagePath = result.Data;
                _settingsService.USettings.BackgroundImagePath = BackgroundImagePath;
                
                // Notify that the presentation background has changed
                _messenger.Send(new SetPresentationBackground());
            }
        }

        /// <summary>
        /// Public pass-through to the settings service's save; nothing in this class calls it.
        /// </summary>
        public async Task SaveSettings()
        {
            await _settingsService.SaveSettings();
        }

        /// <summary>
        /// Pass-through that returns the (presentation, control) index pair computed by
        /// ISettingsApplyService from both indexes and the presentationChangedLast flag.
        /// </summary>
        public (int, int) EnforceDisplayMutualExclusion(int presentationIndex, int controlIndex, bool presentationChangedLast) =>
            _settingsApplyService.EnforceDisplayMutualExclusion(presentationIndex, controlIndex, presentationChangedLast);

        // Delegates to ISettingsApplyService, which applies and saves the
        // change; the OnChanged callbacks below stay thin.
        partial void OnSelectedPresentationDisplayNameChanged(string value)
        {
            _settingsApplyService.ApplyPresentationDisplay(value);
        }

        /// <summary>
        /// Guarded because the constructor assigns the saved width; after construction every change
        /// is applied.
        /// </summary>
        partial void OnSelectedPresentationImageWidthChanged(string value)
        {
            if (_isInitializing) return;
            _settingsApplyService.ApplyPresentationImageWidth(value);
        }

        partial void OnSelectedControlDisplayNameChanged(string value)
        {
            _settingsApplyService.ApplyControlDisplay(value);
        }

        /// <summary>
        /// Also receives null when the device list is empty; the null is passed on to
        /// ISettingsApplyService unchanged.
        /// </summary>
        partial void OnSelectedAudioDeviceChanged(AudioDeviceItem? value)
        {
            _settingsApplyService.ApplyAudioDevice(value);
        }

        // Setting the theme takes effect immediately.
        partial void OnSelectedWindowThemeChanged(string value)
        {
            _settingsApplyService.ApplyWindowTheme(value);
        }

        partial void OnBackgroundColourChanged(string value)
        {
            _settingsApplyService.ApplyBackgroundColour(value);
        }

        /// <summary>
        /// The returned task is discarded. LoadBackgroundThumbnailAsync catches its own exceptions,
        /// and its path check settles overlapping loads.
        /// </summary>
        partial void OnBackgroundImagePathChanged(string value)
        {
            // Keep the settings-panel thumbnail in sync with the selected image.
            _ = LoadBackgroundThumbnailAsync(value);
        }

        partial void OnSelectedBackgroundItemChanged(string value)
        {
            // ApplyBackgroundItem returns the (solid, image) visibility pair, assigned in that
            // order to the two panels.
            var (solid, image) = _settingsApplyService.ApplyBackgroundItem(value);
            SolidColourBackgroundVisibility = solid;
            ImageBackgroundVisibility = image;
        }

        partial void OnProgramViewVideoModeChanged(ProgramViewVideoChoice value)
        {
            if (_isInitializing) return;
            // Maps the choice to the nullable override that RefreshProgramViewVideo reads back:
            // AlwaysOn to true, AlwaysOff to false, Automatic to null.
            _settingsApplyService.ApplyProgramViewVideo(value switch
            {
                ProgramViewVideoChoice.AlwaysOn => true,
                ProgramViewVideoChoice.AlwaysOff => false,
                _ => null   // Automatic
            });
        }

        partial void OnForceMovableWindowChanged(bool value)
        {
            // First-load doesn't mean the user actively flipped the toggle.
            if (!_isInitializing)
            {
                _settingsApplyService.ApplyViewMode(value);
            }
        }

        /// <summary>
        /// Same guard as the other toggles: only a change made after loading calls
        /// ApplyMuteOtherApps.
        /// </summary>
        partial void OnMuteOtherAppsWhilePresentingChanged(bool value)
        {
            if (!_isInitializing)
            {
                _settingsApplyService.ApplyMuteOtherApps(value);
            }
        }

        /// <summary>
        /// Restoring the saved lockout during construction is skipped here; later changes call
        /// ApplyNextPreviousLockout.
        /// </summary>
        partial void OnLockNextPreviousDuringPlaybackChanged(bool value)
        {
            if (!_isInitializing)
            {
                _settingsApplyService.ApplyNextPreviousLockout(value);
            }
        }

        /// <summary>
        /// Each saved device name has its \\.\ prefix removed, so \\.\DISPLAY2 becomes DISPLAY2,
        /// and the first display name containing that text is selected. With no match the first
        /// display is used, and with no displays the empty string. An empty saved name matches the
        /// first entry, since every string contains the empty string. Both assignments run their
        /// unguarded apply callbacks.
        /// </summary>
        private void InitializeDisplaySettings()
        {
            DisplayNameList = _settingsService.GetAllDisplayNames();

            string savedPresDevice = _settingsService.USettings.PresentationDisplayDeviceName;
            string selectedName = DisplayNameList.FirstOrDefault(d => d.Contains(savedPresDevice.Replace(@"\\.\", "")))
                                ?? DisplayNameList.FirstOrDefault()
                                ?? "";
            SelectedPresentationDisplayName = selectedName;

            string savedControlDevice = _settingsService.USettings.ControlDisplayDeviceName;
            string selectedControlName = DisplayNameList.FirstOrDefault(d => d.Contains(savedControlDevice.Replace(@"\\.\", "")))
                                       ?? DisplayNameList.FirstOrDefault()
                                       ?? "";
            SelectedControlDisplayName = selectedControlName;
        }

        // Refresh the Program View choice from the saved override without
        // applying it again.
        public void RefreshProgramViewVideo()
        {
            // The flag makes OnProgramViewVideoModeChanged return early, so only the displayed
            // choice changes; the finally lowers it again.
            _isInitializing = true;
            try
            {
                // Inverse of the mapping in OnProgramViewVideoModeChanged.
                ProgramViewVideoMode = _settingsService.USettings.ProgramViewVideoOverride switch
                {
                    true => ProgramViewVideoChoice.AlwaysOn,
                    false => ProgramViewVideoChoice.AlwaysOff,
                    // No override: follow the screens automatically.
                    null => ProgramViewVideoChoice.Automatic
                };
            }
            finally
            {
                _isInitializing = false;
            }
        }
    }
}
