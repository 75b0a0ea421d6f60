/*
 * Holds the state behind the slide preview pane: the slide-duration spinner, the notes column and
 * click handling on preview thumbnails. A duration change is clamped, saved to user settings
 * unless suppressed, and copied onto both the pane's current list and the state service's current
 * playlist, so all three stay in step. A single click remembers the clicked slide and selects it
 * through the navigator service. A double click selects that remembered slide again and then
 * awaits the injected play callback.
 */
using MiteZo.Services;
using System.Windows;
using System.Threading.Tasks;

namespace MiteZo.ViewModels
{
    public partial class SlidePreviewVM : ObservableObject
    {
        private readonly ISettingsService _settingsService;
        private readonly IPlaylistStateService _playlistStateService;
        private readonly IPlaylistOptionsService _playlistOptionsService;
        private readonly IPlaylistNavigatorService _playlistNavigatorService;
        /// <summary>
        /// The pane whose CurrentList and PreviewSlideViewModels the duration writes and
        /// double-click lookup use.
        /// </summary>
        private readonly PlaylistPaneVM Playlist;
        private readonly Func<Task> _playSelected;
        /// <summary>
        /// True only while ShowSavedSlideDuration is assigning, so a value just loaded from
        /// settings is not written straight back.
        /// </summary>
        private bool _suppressSettingsPersist;

        [ObservableProperty]
        private double slideDurationSeconds;
        partial void OnSlideDurationSecondsChanged(double value)
        {
            // An out-of-range value is replaced and the method returns, because the replacement
            // assignment runs this handler again with the clamped value, and that pass does the
            // writes; for example 120 becomes 99, and 99 is what gets saved.
            if (value < 0.5)
            {
                SlideDurationSeconds = 0.5;
                return;
            }

            if (value > 99)
            {
                SlideDurationSeconds = 99;
                return;
            }

            if (!_suppressSettingsPersist)
                _settingsService.USettings.SlideDurationSeconds = value;

            Playlist.CurrentList.MediaListFileAttributes.SlideDuration = value;
            _playlistStateService.CurrentPlaylist.MediaListFileAttributes.SlideDuration = value;
        }

        /// <summary>
        /// The slide from the most recent single click, which a double click prefers if it is still
        /// in the preview list.
        /// </summary>
        private SlideViewModel _previewFirstClickSlide;

        [ObservableProperty] private Visibility slideDurationSpinnerVisibility = Visibility.Collapsed;
        [ObservableProperty] private string slideNotes = string.Empty;

        [ObservableProperty]
        private GridLength notesColumnWidth = new GridLength(0);
        /// <summary>
        /// Non-blank notes get a 2* column; otherwise width 0 and collapsed visibility hide the
        /// notes area entirely.
        /// </summary>
        partial void OnSlideNotesChanged(string value)
        {
            bool hasNotes = !string.IsNullOrWhiteSpace(value);
            NotesVisibility = hasNotes ? Visibility.Visible : Visibility.Collapsed;
            NotesColumnWidth = hasNotes ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
        }

        [ObservableProperty] private Visibility notesVisibility = Visibility.Collapsed;

        public SlidePreviewVM(ISettingsService settingsService, IPlaylistStateService playlistStateService,
            IPlaylistOptionsService playlistOptionsService, IPlaylistNavigatorService playlistNavigatorService,
            PlaylistPaneVM playlist, Func<Task> playSelected)
        {
            _settingsService = settingsService;
            _playlistStateService = playlistStateService;
            _playlistOptionsService = playlistOptionsService;
            _playlistNavigatorService = playlistNavigatorService;
            Playlist = playlist;
            _playSelected = playSelected;
        }

        /// <summary>
        /// Displays the persisted slide duration without writing it back to settings.
        /// </summary>
        public void ShowSavedSlideDuration(double seconds)
        {
            _suppressSettingsPersist = true;
            try { SlideDurationSeconds = seconds; }
            finally { _suppressSettingsPersist = false; }
        }

        /// <summary>
        /// Goes through the property, so the value is clamped and saved to settings; the playlist
        /// writes then read SlideDurationSeconds back, so 150 lands there as 99.
        /// </summary>
        public void ApplyDefaultSlideDuration(double seconds)
        {
            SlideDurationSeconds = seconds;
            Playlist.CurrentList.MediaListFileAttributes.SlideDuration = SlideDurationSeconds;
            _playlistStateService.CurrentPlaylist.MediaListFileAttributes.SlideDuration = SlideDurationSeconds;
        }

        public void RefreshSpinnerVisibility()
        {
            SlideDurationSpinnerVisibility = _playlistOptionsService.ShouldShowSlideDurationControl
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        public void PreviewListItemSelected(SlideViewModel slideVM)
        {
            if (slideVM == null) return;

            _playlistNavigatorService.SelectSlide(slideVM.Model);
        }

        public async Task PreviewSlideClicked(SlideViewModel slideVM, int clickCount)
        {
            // A click count of 0 is handled like a single click.
            if (clickCount <= 1)
            {
                _previewFirstClickSlide = slideVM;
                PreviewListItemSelected(slideVM);
            }
            else if (clickCount == 2)
            {
                // Falls back to the double-clicked slide when no first click was recorded or that
                // slide has left PreviewSlideViewModels; click counts above 2 do nothing.
                SlideViewModel target = _previewFirstClickSlide is not null
                    && Playlist.PreviewSlideViewModels.Contains(_previewFirstClickSlide)
                    ? _previewFirstClickSlide
                    : slideVM;
                if (target is not null) PreviewListItemSelected(target);
                await _playSelected();
            }
        }
    }
}
