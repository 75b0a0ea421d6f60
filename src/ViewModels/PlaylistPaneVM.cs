/*
 * Keeps the playlist pane's view state in step with CurrentList: one row view model per media
 * file, a preview of flattened slides that is capped when unlicensed, and IsPlaying/IsQueued flags
 * that follow the navigator's cursor. Edits go through ChangePlaylist or ChangePlaylistAsync,
 * which count nesting depth, report failures through ErrorReported, always rebuild the view
 * afterwards and mark the session dirty only on success. A CollectionChanged handler on the bound
 * collection patches rows directly and queues a single background repair on the WPF dispatcher
 * when a mutation happens outside those wrappers. While an async change runs, it also queues
 * background live refreshes. Navigator property changes re-raise the cursor properties and refresh
 * the flags, and Dispose detaches every handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using MiteZo.Model;
using MiteZo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace MiteZo.ViewModels
{
    /// <summary>
    /// ViewModel for the Playlist tab: playlist display, preview, and playback cursor state.
    /// </summary>
    public partial class PlaylistPaneVM : ObservableObject, IDisposable
    {
        private readonly IPlaylistNavigatorService _playlistNavigatorService;
        private readonly IPlaylistSessionService _playlistSessionService;
        private readonly IPlaylistOptionsService _playlistOptionsService;
        private readonly IPlaylistProjectionService _playlistProjectionService;
        private readonly ILicenseService _licenseService;
        private readonly AppSettings _appSettings;
        private readonly IPlaylistStateService _playlistStateService;
        private readonly ILogger _logger;

        /// <summary>
        /// Set once PreviewLimitReached has fired, so the warning is raised once per crossing of
        /// the limit; cleared by a rebuild made outside an import that ends under the limit.
        /// </summary>
        private bool _previewSlideLimitWarningShown;

        [ObservableProperty]
        private SlideViewModel? _currentPlayingSlide;

        /// <summary>
        /// Nesting count of running ChangePlaylist and ChangePlaylistAsync calls; while above zero,
        /// collection events are treated as expected and queue no safety-net repair.
        /// </summary>
        private int _playlistChangeDepth;
        /// <summary>
        /// Allows at most one safety-net repair to be pending on the dispatcher at a time.
        /// </summary>
        private bool _safetyNetRepairQueued;
        /// <summary>
        /// Counts only ChangePlaylistAsync calls; live refreshes are queued only while it is above
        /// zero.
        /// </summary>
        private int _asyncChangeDepth;
        /// <summary>
        /// Allows at most one live refresh to be pending on the dispatcher at a time.
        /// </summary>
        private bool _liveRefreshQueued;
        /// <summary>
        /// The collection whose CollectionChanged events are currently hooked, kept so both
        /// handlers can be removed when PlaylistMediaFiles is replaced or on Dispose.
        /// </summary>
        private ObservableCollection<MediaFile>? _subscribedPlaylistCollection;

        /// <summary>
        /// Receives a description of the failed action and the exception; a failed change or view
        /// update is reported here instead of being thrown to the caller.
        /// </summary>
        public event Action<string?, Exception>? ErrorReported;
        public event Action? PreviewLimitReached;
        public event Action? ItemsChanged;

        public PlaylistPaneVM(
            IPlaylistNavigatorService playlistNavigatorService,
            IPlaylistSessionService playlistSessionService,
            IPlaylistOptionsService playlistOptionsService,
            IPlaylistProjectionService playlistProjectionService,
            ILicenseService licenseService,
            AppSettings appSettings,
            IPlaylistStateService playlistStateService,
            ILogger logger)
        {
            _playlistNavigatorService = playlistNavigatorService;
            _playlistSessionService = playlistSessionService;
            _playlistOptionsService = playlistOptionsService;
            _playlistProjectionService = playlistProjectionService;
            _licenseService = licenseService;
            _appSettings = appSettings;
            _playlistStateService = playlistStateService;
            _logger = logger;

            // Removed again in Dispose.
            _playlistNavigatorService.PropertyChanged += OnNavigatorPropertyChanged;
        }

        /// <summary>
        /// Setting this raises no notification and rebuilds nothing; the pane shows the new list
        /// only after RebuildPlaylistView runs.
        /// </summary>
        public MediaList CurrentList { get; set; } = new();

        [ObservableProperty]
        private string _playlistName = string.Empty;

        /// <summary>
        /// Assigning a different collection runs OnPlaylistMediaFilesChanged; assigning the same
        /// instance again raises nothing, because the generated setter skips equal values.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MediaFile> _playlistMediaFiles = new();

        [ObservableProperty]
        private ObservableCollection<MediaFileViewModel> _playlistViewModels = new();

        [ObservableProperty]
        private ObservableCollection<SlideViewModel> _previewSlideViewModels = new();

        /// <summary>Makes the given list the current playlist and registers it with the playlist state.</summary>
        public void AdoptList(MediaList list)
        {
            // The view is not rebuilt here, so the rows and preview still show the previous list
            // until RebuildPlaylistView runs.
            CurrentList = list;
            _playlistStateService.SetPlaylist(list, MediaListType.Playlist);
        }

        /// <summary>Index just after the queued file, or -1 when nothing in the list is queued.</summary>
        public int GetInsertIndexAfterSelected()
        {
            var queuedFile = _playlistNavigatorService.QueuedMediaFile;
            // A queued file that is no longer in the list gives IndexOf -1, which is handled like
            // no queued file. Example: queued file at index 2 returns 3.
            var queuedIndex = queuedFile == null ? -1 : CurrentList.MediaFileList.IndexOf(queuedFile);
            return queuedIndex >= 0 ? queuedIndex + 1 : -1;
        }

        public System.Collections.ObjectModel.ObservableCollection<Model.Slide> AllSlidesList => CurrentList.AllSlidesList;

        public MediaFile? SelectedPlaylistItem => _playlistNavigatorService.QueuedMediaFile;

        /// <summary>
        /// Rows are matched by reference, so a queued file that has no row yet yields null.
        /// </summary>
        public MediaFileViewModel? SelectedPlaylistItemVM =>
            _playlistNavigatorService.QueuedMediaFile is { } mediaFile
                ? PlaylistViewModels.FirstOrDefault(vm => ReferenceEquals(vm.Model, mediaFile))
                : null;

        public Slide? SelectedPreviewSlide => _playlistNavigatorService.QueuedSlide;

        /// <summary>
        /// A queued slide past the preview cap has no view model, so this yields null even though a
        /// slide is queued.
        /// </summary>
        public SlideViewModel? SelectedPreviewSlideVM =>
            _playlistNavigatorService.QueuedSlide is { } slide
                ? PreviewSlideViewModels.FirstOrDefault(vm => ReferenceEquals(vm.Model, slide))
                : null;

        /// <summary>Keeps playlist row and preview slide IsPlaying/IsQueued flags in sync with the cursor.</summary>
        private void OnNavigatorPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Property names not listed below are ignored.
            switch (e.PropertyName)
            {
                case nameof(IPlaylistNavigatorService.QueuedSlide):
                    OnPropertyChanged(nameof(SelectedPreviewSlide));
                    OnPropertyChanged(nameof(SelectedPreviewSlideVM));
                    UpdatePreviewSlideViewModelStates();
                    break;
                case nameof(IPlaylistNavigatorService.QueuedMediaFile):
                    OnPropertyChanged(nameof(SelectedPlaylistItem));
                    OnPropertyChanged(nameof(SelectedPlaylistItemVM));
                    UpdatePlaylistViewModelStates();
                    UpdatePreviewSlideViewModelStates();
                    break;
                case nameof(IPlaylistNavigatorService.PlayingSlide):
                {
                    var playingSlide = _playlistNavigatorService.PlayingSlide;
                    // A playing slide that is not in the capped preview leaves CurrentPlayingSlide
                    // null even while playback runs.
                    CurrentPlayingSlide = playingSlide == null
                        ? null
                        : PreviewSlideViewModels.FirstOrDefault(vm => ReferenceEquals(vm.Model, playingSlide));
                    UpdatePreviewSlideViewModelStates();
                    break;
                }
                case nameof(IPlaylistNavigatorService.PlayingMediaFile):
                    UpdatePlaylistViewModelStates();
                    UpdatePreviewSlideViewModelStates();
                    break;
            }
        }

        /// <summary>
        /// Re-raises the cursor VM properties so a fresh preview/list ItemsSource can bind.
        /// </summary>
        internal void NotifyCursorViewModelsChanged()
        {
            OnPropertyChanged(nameof(SelectedPlaylistItem));
            OnPropertyChanged(nameof(SelectedPlaylistItemVM));
            OnPropertyChanged(nameof(SelectedPreviewSlide));
            OnPropertyChanged(nameof(SelectedPreviewSlideVM));
        }

        /// <summary>Runs an action against the playlist, rebuilds the view, then marks dirty if it succeeded.</summary>
        public bool ChangePlaylist(string action, Action change, bool markDirty = true)
        {
            // Rows are rebuilt even when the change throws, so a partial change still shows; only
            // a change that completes is marked dirty.
            var ok = true;
            _playlistChangeDepth++;
            try
            {
                // Collection events raised while this runs see a depth above zero, so they still
                // patch rows but queue no safety-net repair.
                change();
            }
            catch (Exception ex)
            {
                ok = false;
                ErrorReported?.Invoke(action, ex);
            }
            finally
            {
                // The depth is restored before the rebuild, so an outer ChangePlaylist still holds
                // its own count during a nested call's rebuild.
                _playlistChangeDepth--;
            }

            RebuildPlaylistView();
            if (ok && markDirty) _playlistSessionService.MarkDirty();
            return ok;
        }

        public async Task<bool> ChangePlaylistAsync(string action, Func<Task> change, bool markDirty = true)
        {
            var ok = true;
            _playlistChangeDepth++;
            // Lets the collection handler schedule live refreshes while the awaited change adds
            // items across await points.
            _asyncChangeDepth++;
            try
            {
                await change();
            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as failure without being reported: the view is still rebuilt
                // and nothing is marked dirty.
                ok = false;
            }
            catch (Exception ex)
            {
                ok = false;
                ErrorReported?.Invoke(action, ex);
            }
            finally
            {
                _asyncChangeDepth--;
                _playlistChangeDepth--;
            }

            RebuildPlaylistView();
            if (ok && markDirty) _playlistSessionService.MarkDirty();
            return ok;
        }

        /// <summary>While an async change runs, refreshes the view once per queued background pass.</summary>
        private void QueueLiveRefreshDuringImport()
        {
            // Example: an import adds 50 files; the first Add queues a refresh, and later adds
            // skip while the flag is set, so the view refreshes about once per background
            // dispatcher pass.
            if (_asyncChangeDepth == 0 || _liveRefreshQueued) return;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no current Application there is no dispatcher to queue on, so no live refresh
            // happens.
            if (dispatcher == null) return;

            _liveRefreshQueued = true;
            dispatcher.BeginInvoke(() =>
            {
                // Cleared before rebuilding, so items added during or after this pass can queue
                // the next one.
                _liveRefreshQueued = false;
                // The change may have finished while the queued callback waited — the final
                // rebuild already covers everything.
                if (_asyncChangeDepth == 0) return;
                RebuildPlaylistView(duringImport: true);
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Rebuilds the preview and cursor state from CurrentList, running the update on the UI
        /// thread. It then raises the limit warning, except during an import, and refreshes
        /// slide-duration visibility.
        /// </summary>
        internal void RebuildPlaylistView(bool duringImport = false)
        {
            var previewLimitReached = false;
            var previewSlideLimit = _appSettings.PreviewSlideLimit;
            void UpdateView()
            {
                var previewSlides = new List<Slide>();
                if (CurrentList.MediaFileList.Count > 0)
                {
                    var flattenedSlides = _playlistProjectionService.BuildFlattenedSlides(CurrentList.MediaFileList);
                    // Example: with a limit of 100, an unlicensed list flattening to 250 slides
                    // previews the first 100, and exactly 100 slides does not count as reached;
                    // when licensed, all 250 are shown.
                    if (!_licenseService.IsLicensed && flattenedSlides.Count > previewSlideLimit)
                    {
                        previewLimitReached = true;
                    }

                    var previewCount = previewLimitReached ? previewSlideLimit : flattenedSlides.Count;
                    for (var i = 0; i < previewCount; i++)
                    {
                        previewSlides.Add(flattenedSlides[i]);
                    }
                }

                // Unlike the view-model sync below, the slide itself is both the key and the new
                // item here, and dropped slides get no cleanup.
                MiteZo.Helpers.CollectionSync.SyncInPlace<Slide, Slide>(
                    CurrentList.AllSlidesList, previewSlides, slide => slide, slide => slide, null);
                // Must follow the AllSlidesList sync, because it builds the preview view models
                // from that list.
                RebuildPreviewSlideViewModels();

                // Called before the flag updates, so they read the cursor after the navigator has
                // seen the new list.
                _playlistNavigatorService.OnPlaylistChanged();
                // Usually the same instance, so nothing fires; a new MediaFileList instance
                // rehooks the handlers and rebuilds the rows.
                PlaylistMediaFiles = CurrentList.MediaFileList;

                UpdatePlaylistViewModelStates();
                UpdatePreviewSlideViewModelStates();
                NotifyCursorViewModelsChanged();
            }

            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                // From a worker thread, Invoke blocks the caller until the UI thread has finished
                // the update.
                if (dispatcher != null && !dispatcher.CheckAccess())
                    dispatcher.Invoke(UpdateView);
                else
                    UpdateView();
            }
            catch (Exception ex)
            {
                // A failure inside the update is reported, and the warning logic and duration
                // refresh below still run.
                ErrorReported?.Invoke("updating the playlist display", ex);
            }

            // The limit warning is never shown from a refresh made during an import.
            if (!duringImport)
            {
                if (previewLimitReached)
                {
                    if (!_previewSlideLimitWarningShown)
                    {
                        _previewSlideLimitWarningShown = true;
                        PreviewLimitReached?.Invoke();
                    }
                }
                else
                {
                    _previewSlideLimitWarningShown = false; // rearm once back under the limit
                }
            }

            // Runs on the calling thread, outside the dispatcher marshal.
            _playlistOptionsService.RefreshSlideDurationVisibility(CurrentList);
        }

        /// <summary>
        /// Add and Remove patch rows in place; any other action, such as Replace, Move or Reset,
        /// rebuilds every row from CurrentList.
        /// </summary>
        private void OnPlaylistMediaFilesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // This catches mutations that did not go through ChangePlaylist.
            QueueSafetyNetRepairIfOutsideChange();
            QueueLiveRefreshDuringImport();

            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (e.NewItems != null)
                    {
                        // Example: two files added at index 3 become rows 3 and 4; a
                        // NewStartingIndex of -1 appends them after the existing rows.
                        var insertIndex = e.NewStartingIndex >= 0 ? e.NewStartingIndex : PlaylistViewModels.Count;
                        foreach (MediaFile mediaFile in e.NewItems)
                        {
                            PlaylistViewModels.Insert(insertIndex, CreatePlaylistItemViewModel(mediaFile));
                            insertIndex++;
                        }
                        UpdatePlaylistViewModelStates();
                    }
                    ItemsChanged?.Invoke();
                    break;
                case NotifyCollectionChangedAction.Remove:
                    if (e.OldItems != null)
                    {
                        foreach (MediaFile mediaFile in e.OldItems)
                        {
                            // Removes only the first row whose Model == the removed file; a
                            // removed file with no row is skipped.
                            var toRemove = PlaylistViewModels.FirstOrDefault(v => v.Model == mediaFile);
                            if (toRemove != null)
                            {
                                PlaylistViewModels.Remove(toRemove);
                            }
                        }
                    }
                    ItemsChanged?.Invoke();
                    break;
                default:
                    RebuildPlaylistViewModels();
                    ItemsChanged?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// When the playlist collection is changed outside ChangePlaylist, queues one background
        /// rebuild of the playlist view. A change that starts before it runs cancels it.
        /// </summary>
        private void QueueSafetyNetRepairIfOutsideChange()
        {
            // Example: a direct Add outside ChangePlaylist queues one repair, and later events
            // skip it until it runs. The callback checks the depth again, so an async change still
            // running then suppresses the repair, and that change's final rebuild covers it.
            if (_playlistChangeDepth > 0 || _safetyNetRepairQueued) return;
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) return;

            _safetyNetRepairQueued = true;
            dispatcher.BeginInvoke(() =>
            {
                _safetyNetRepairQueued = false;
                if (_playlistChangeDepth > 0) return;
                _logger.LogWarning("The playlist changed outside ChangePlaylist; repairing the playlist view.");
                RebuildPlaylistView();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Second handler on the same collection; it refreshes duration visibility on every change,
        /// separately from the row patching.
        /// </summary>
        private void OnPlaylistMediaFilesCollectionChangedForDuration(object? sender, NotifyCollectionChangedEventArgs e)
        {
            _playlistOptionsService.RefreshSlideDurationVisibility(CurrentList);
        }

        private void RebuildPlaylistViewModels()
        {
            // File IDs must be unique among rows, since ToDictionary throws ArgumentException on a
            // duplicate key. A row is reused when its ID is still present, keeping the existing
            // view model and the Model it wraps.
            var existingViewModels = PlaylistViewModels.ToDictionary(vm => vm.Model.ID);
            PlaylistViewModels.Clear();
            foreach (var mediaFile in CurrentList.MediaFileList)
            {
                var viewModel = existingViewModels.TryGetValue(mediaFile.ID, out var existing)
                    ? existing
                    : CreatePlaylistItemViewModel(mediaFile);
                PlaylistViewModels.Add(viewModel);
            }

            UpdatePlaylistViewModelStates();
            OnPropertyChanged(nameof(SelectedPlaylistItemVM));
        }

        private MediaFileViewModel CreatePlaylistItemViewModel(MediaFile mediaFile)
        {
            // Each row gets a callback that marks the session dirty.
            return new MediaFileViewModel(mediaFile, () => _playlistSessionService.MarkDirty());
        }

        private void UpdatePlaylistViewModelStates()
        {
            var playingFile = _playlistNavigatorService.PlayingMediaFile;
            var queuedFile = _playlistNavigatorService.QueuedMediaFile;
            foreach (var viewModel in PlaylistViewModels)
            {
                // Reference comparison; a null cursor clears every flag. A row can be both playing
                // and queued.
                viewModel.IsPlaying = ReferenceEquals(viewModel.Model, playingFile);
                viewModel.IsQueued = ReferenceEquals(viewModel.Model, queuedFile);
            }
        }

        // Preview view models

        /// <summary>
        /// Syncs the preview slide view models with the flattened slide list and sets each slide's parent file name.
        /// </summary>
        internal void RebuildPreviewSlideViewModels()
        {
            // Preview view models are matched by their Model; new slides get a fresh view model,
            // and removed ones are disposed.
            MiteZo.Helpers.CollectionSync.SyncInPlace<SlideViewModel, Slide>(
                PreviewSlideViewModels, CurrentList.AllSlidesList,
                vm => vm.Model,
                slide => new SlideViewModel(slide),
                vm => vm.Dispose());

            // Indexer assignment means duplicate IDs keep the last file's name instead of
            // throwing.
            var fileNamesById = new Dictionary<Guid, string>();
            foreach (var mediaFile in CurrentList.MediaFileList)
            {
                fileNamesById[mediaFile.ID] = mediaFile.FileName;
            }

            foreach (var slideViewModel in PreviewSlideViewModels)
            {
                // A slide whose ParentID matches no file in the list gets an empty name.
                slideViewModel.ParentFileName = fileNamesById.TryGetValue(slideViewModel.Model.ParentID, out var fileName)
                    ? fileName
                    : string.Empty;
            }

            UpdatePreviewSlideViewModelStates();
        }

        private void UpdatePreviewSlideViewModelStates()
        {
            var playingSlide = _playlistNavigatorService.PlayingSlide;
            var queuedSlide = _playlistNavigatorService.QueuedSlide;
            foreach (var slideViewModel in PreviewSlideViewModels)
            {
                slideViewModel.IsPlaying = ReferenceEquals(slideViewModel.Model, playingSlide);
                // Unlike playlist rows, a slide that is both playing and queued shows only as
                // playing.
                slideViewModel.IsQueued = !slideViewModel.IsPlaying && ReferenceEquals(slideViewModel.Model, queuedSlide);
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            _playlistNavigatorService.PropertyChanged -= OnNavigatorPropertyChanged;
            // A second Dispose only repeats the navigator unsubscribe, which has no further
            // effect.
            if (_subscribedPlaylistCollection != null)
            {
                _subscribedPlaylistCollection.CollectionChanged -= OnPlaylistMediaFilesCollectionChanged;
                _subscribedPlaylistCollection.CollectionChanged -= OnPlaylistMediaFilesCollectionChangedForDuration;
                _subscribedPlaylistCollection = null;
            }
        }

        /// <summary>
        /// Called by the generated setter only when a different collection is assigned. It moves
        /// both handlers from the old collection to the new one, then rebuilds rows from
        /// CurrentList.MediaFileList rather than from value.
        /// </summary>
        partial void OnPlaylistMediaFilesChanged(ObservableCollection<MediaFile> value)
        {
            if (_subscribedPlaylistCollection != null)
            {
                _subscribedPlaylistCollection.CollectionChanged -= OnPlaylistMediaFilesCollectionChanged;
                _subscribedPlaylistCollection.CollectionChanged -= OnPlaylistMediaFilesCollectionChangedForDuration;
            }

            _subscribedPlaylistCollection = value;
            // Null is checked even though the type is non-nullable, so assigning null only
            // detaches the handlers.
            if (_subscribedPlaylistCollection != null)
            {
                _subscribedPlaylistCollection.CollectionChanged += OnPlaylistMediaFilesCollectionChanged;
                _subscribedPlaylistCollection.CollectionChanged += OnPlaylistMediaFilesCollectionChangedForDuration;
            }

            RebuildPlaylistViewModels();
        }
    }
}
