/*
 * Holds the state of a collapsible help pane: whether it shows, its column widths, the selected
 * topic, and that topic's text and shortcut rows. ToggleHelp flips the visibility and sets both
 * column widths in the same step. Changing SelectedHelpTopic runs the generated
 * OnSelectedHelpTopicChanged hook, which looks the topic up in a static name-to-text table and
 * swaps in the text and shortcut list. All help content is held as constants and a static list in
 * the nested HelpTexts class, and the defaults all match the Presentation Control topic.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Windows;

namespace MiteZo.ViewModels
{
    public partial class HelpPaneVM : ObservableObject
    {
        /// <summary>
        /// Starts collapsed, matching the zero widths of HelpColumnWidth and
        /// HelpSplitterColumnWidth; ToggleHelp keeps these three values in step.
        /// </summary>
        [ObservableProperty]
        public partial Visibility HelpSectionVisibility { get; set; } = Visibility.Collapsed;

        /// <summary>
        /// Starts with the Presentation Control text, so it agrees with the default
        /// SelectedHelpTopic even though the change hook has not run yet.
        /// </summary>
        [ObservableProperty]
        public partial string HelpText { get; set; } =
            HelpTexts.PresentationControl;

        /// <summary>
        /// Each entry must match a key of _topicNameToHelpText exactly, including case and spaces;
        /// a topic with no matching key leaves the displayed text and shortcuts unchanged.
        /// </summary>
        [ObservableProperty]
        public partial List<string> HelpTopicList { get; set; } = new List<string>
        {
            "Menu Bar",
            "Playlist",
            "Program",
            "Notes",
            "Slide Preview",
            "Presentation Control"
        };

        /// <summary>
        /// The initializer sets the backing value directly, so OnSelectedHelpTopicChanged does not
        /// run for this default.
        /// </summary>
        [ObservableProperty]
        public partial string SelectedHelpTopic { get; set; } = "Presentation Control";

        /// <summary>
        /// A width of zero hides the help column while the pane is collapsed.
        /// </summary>
        [ObservableProperty]
        public partial GridLength HelpColumnWidth { get; set; } = new GridLength(0);

        /// <summary>
        /// Zero width hides the splitter together with the help column.
        /// </summary>
        [ObservableProperty]
        public partial GridLength HelpSplitterColumnWidth { get; set; } = new GridLength(0);

        /// <summary>
        /// Note shown above the shortcut list, used only when the shortcuts are visible.
        /// </summary>
        public string HelpShortcutsNote => HelpTexts.PresentationControlShortcutsNote;

        /// <summary>
        /// The shortcut rows for the currently selected help topic.
        /// </summary>
        [ObservableProperty]
        public partial IReadOnlyList<HelpShortcut> HelpShortcuts { get; set; } =
            HelpTexts.PresentationControlShortcuts;

        /// <summary>
        /// Collapsed unless the selected help topic has shortcuts to show.
        /// </summary>
        [ObservableProperty]
        public partial Visibility HelpShortcutsVisibility { get; set; }

        /// <summary>
        /// Maps each entry of HelpTopicList to its text. The keys are compared case-sensitively, so
        /// a renamed list entry also needs its key changed here.
        /// </summary>
        private static readonly Dictionary<string, string> _topicNameToHelpText = new()
        {
            ["Menu Bar"] = HelpTexts.MenuBar,
            ["Playlist"] = HelpTexts.Playlist,
            ["Program"] = HelpTexts.Program,
            ["Notes"] = HelpTexts.Notes,
            ["Slide Preview"] = HelpTexts.SlidePreview,
            ["Presentation Control"] = HelpTexts.PresentationControl
        };

        // Command Methods
        [RelayCommand]
        public void ToggleHelp()
        {
            //Show/Hide the help section
            HelpSectionVisibility = HelpSectionVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

            // Reads the value just assigned above, so the widths always follow the new visibility.
            if(HelpSectionVisibility ==  Visibility.Visible)
            {
                // A star width of 3 gives the help column 3 shares of whatever space the grid's
                // star-sized columns divide between them.
                HelpColumnWidth = new GridLength(3, GridUnitType.Star);
                // A fixed width of 20 device-independent units for the splitter column.
                HelpSplitterColumnWidth = new GridLength(20);
            }
            else
            {
                // Collapsing sets both widths back to zero so that no empty space or splitter is
                // left in the layout.
                HelpColumnWidth = new GridLength(0);
                HelpSplitterColumnWidth = new GridLength(0);
            }
        }

        //Property Methods
        partial void OnSelectedHelpTopicChanged(string value)
        {

            // Unknown topics are ignored, so the previous text and shortcut list stay on screen.
            if (_topicNameToHelpText.TryGetValue(value, out var helpText))
            {
                // The shortcut list and its visibility are set after the text, and both depend on
                // the same topic check.
                HelpText = helpText;

                // Only the Presentation Control pane documents keyboard shortcuts, so
                // only show the shortcut list (and its reminder note) for that topic.
                bool isPresentationControl = value == "Presentation Control";
                // Other topics get an empty list rather than null, so a bound list control shows
                // no rows.
                HelpShortcuts = isPresentationControl
                    ? HelpTexts.PresentationControlShortcuts
                    : [];
                // Kept in step with HelpShortcuts so that an empty list never shows with a visible
                // header or note.
                HelpShortcutsVisibility = isPresentationControl
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Uses const strings so that the property initializers and the static dictionary can refer
        /// to them directly.
        /// </summary>
        private static class HelpTexts
        {
            /// <summary>
            /// Text for the Menu Bar topic. The doubled backslashes give one literal backslash in
            /// each menu path, such as File\New Playlist.
            /// </summary>
            public const string MenuBar =
"MENU BAR\n" +
"\n" +
"- File\\New Playlist: Create a new playlist\n" +
"- File\\Open Playlist: Open an existing playlist\n" +
"- File\\Save Playlist: Save a playlist, including the Notes column\n" +
"- File\\Save Playlist As: Save playlist with new filename\n" +
"- File\\Exit: Exit the application\n" +
"\n" +
"- Settings\\Configure MiteZo: Opens the Configuration Window to modify the configuration\n" +
"\n" +
"- Help\\Online Help: Opens the online Help documentation in the web browser\n" +
"- Help\\License Management: Opens the license window to activate your key, save or open your license file (all you need to move MiteZo to another computer), remove the license from this computer, or find where to buy one\n" +
"- Help\\Check For Updates: Checks online for any application updates\n" +
"- Help\\Send Feedback: Opens the Feedback window to allow the user to send product feedback\n" +
"- Help\\About: Shows the version and the release notes for this version\n";

            /// <summary>
            /// Text for the Playlist topic; unlike MenuBar it has no trailing newline.
            /// </summary>
            public const string Playlist =
"PLAYLIST\n" +
"\n" +
"- Click 'ADD MEDIA TO PLAYLIST' to add image, video, audio, PowerPoint or PDF files, or drag files in from File Explorer.\n" +
"\n" +
"- Paste with Ctrl+V (or right-click > Paste) to add a copied image, such as a screenshot, right after the selected item. Pasted images are saved in Documents\\MiteZo\\Pasted Images. Files copied in File Explorer can be pasted the same way.\n" +
"\n" +
"- Double-click an item to show it on the Presentation Window.\n" +
"\n" +
"- Right-click an item for Play/Pause and Stop, Paste, Move Up/Down, Delete Selection, Clear Playlist, and Properties.\n" +
"\n" +
"- Notes column: click a cell and type a short note (up to 40 characters), such as 'Sermon Slides'. Press Enter or click elsewhere to keep it, or Esc to undo. Notes are saved with the playlist.\n" +
"\n" +
"- Drag the dividers between the Notes, Type and Name headings to resize the columns.\n" +
"\n" +
"- Right-click an item and choose Properties to see its file details: location, size and date, and where available the duration, bit rate, resolution, or number of slides or pages.\n" +
"\n" +
"- Items can be deleted during a presentation, except the item that is playing.";

            /// <summary>
            /// Text for the Program topic.
            /// </summary>
            public const string Program =
"PROGRAM\n" +
"\n" +
"Shows the slide or media currently being presented to the audience.\n" +
"\n" +
"- Double-click the Program view to play or pause (the same as the Play/Pause button).\n" +
"- Right-click it for Play/Pause and Stop.\n" +
"\n" +
"Use the Presentation Control buttons below to navigate items.";

            /// <summary>
            /// Text for the Notes topic.
            /// </summary>
            public const string Notes =
"NOTES\n" +
"\n" +
"Displays presenter notes for the current slide.\n" +
"\n" +
"Notes are loaded automatically from PowerPoint files.\n" +
"\n" +
"To read the notes of another slide without moving to it, hover over that slide in the Slide Preview.";

            /// <summary>
            /// Text for the Slide Preview topic.
            /// </summary>
            public const string SlidePreview =
"SLIDE PREVIEW\n" +
"\n" +
"Shows all slides for the media files in the playlist.\n" +
"\n" +
"- Click a slide to select it. It will show as being 'Queued'. This is the slide that will be presented next if you click 'Next/Previous/Play'.\n" +
"- Double-click to send it live immediately.  A slide that is being presented will show 'Playing'.\n" +
"- Right-click a slide for Play/Pause and Stop.\n" +
"- Hover over a PowerPoint slide to read its presenter notes.\n";

            /// <summary>
            /// Default help text. It is also the only topic whose shortcut list is shown.
            /// </summary>
            public const string PresentationControl =
"PRESENTATION CONTROL\n" +
"\n" +
"- Toggle the presentation ON/OFF with the Presentation Toggle button.\n" +
"\n" +
"- When the View Mode is set to 'Movable Window', use the Fullscreen button to toggle the Presentation Window between fullscreen and windowed.\n" +
"\n" +
"- Adjust Video position with the Video Position Slider.\n" +
"\n" +
"- Use Play/Pause, Previous, Next and Stop to control media.\n" +
"\n" +
"- Adjust volume with the slider and mute button.\n" +
"\n" +
"- Enable Loop, Shuffle, AutoPlay as needed.\n" +
"  - AutoPlay with Loop off stops after the last item and clears the screen.\n" +
"  - AutoPlay will not start until you press Play.\n" +
"  - Shuffle plays every slide once, in random order, before any slide repeats. Next moves to the next slide in the shuffle; Previous goes back to the slide shown before.\n" +
"\n" +
"- When an image is selected, set the Image Duration (sec) to control how long each image is displayed during auto-play.";

            /// <summary>
            /// Read through the HelpShortcutsNote property; the view is meant to show it only while
            /// the shortcut list is visible.
            /// </summary>
            public const string PresentationControlShortcutsNote =
"While typing in a Notes cell, keys type text instead.";

            /// <summary>
            /// Static readonly rather than const because it is a list. The same instance is handed
            /// to HelpShortcuts whenever Presentation Control is selected.
            /// </summary>
            public static readonly IReadOnlyList<HelpShortcut> PresentationControlShortcuts =
            [
                new("Space / P / Enter", "Play / Pause"),
                new("S", "Stop"),
                new("M", "Mute / Unmute"),
                new("Right / Down / Page Down", "Next item"),
                new("Left / Up / Page Up", "Previous item"),
                new("Escape", "Toggle presentation OFF"),
                new("Ctrl+V", "Paste a copied image or files into the playlist"),
                new("Delete", "Delete selected playlist item(s)"),
            ];
        }
    }
}
